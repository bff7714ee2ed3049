/*
 * Keeps, for one file, the upload sessions in progress and the offsets each has delivered, and
 * saves them in a fileName.uploadstatus document in a temp directory so an upload can resume in a
 * later session. ActiveUploadsOfFile maps a Guid to an ActiveUpload, which holds a destination and
 * a list of delivered offsets. Load and Dump read and write the whole map with
 * DataContractSerializer and retry after 10 ms whenever an IOException occurs, up to
 * MAX_RETRIES times before the IOException is passed on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace SlingShot.HighAvailabilityMessaging.Services.FileTransfer
{
    /// <summary>
    /// This class represents an entity of a upload session.
    /// ActiveUpload is persisted in File System with files which are offset delievered.
    /// </summary>
    [Serializable]
    public class ActiveUpload
    {
        private List<Int32> deliveredOffsets;
        private String destination;
        // Only represent default destination, destination don't have to be set when construct instance.
		// This constructor is for users who initialize it through their own coders.
        public ActiveUpload()
        {
            deliveredOffsets = new List<Int32>();
            destination = null;
        }

		//--------------------------------------------------------------
		/// <summary>
		/// This constructor is only provided for application loads ActiveUPload
		/// from the sytem.
		/// </summary>
		/// <param name="offsets"></param>
		/// <param name="destination"></param>
        public ActiveUpload(List<Int32> offsets, String destination)
        {
            // Stores the caller's list itself, not a copy, so later changes to it show up here.
            deliveredOffsets = offsets;
            this.destination = destination;
        }

        //--------------------------------------------------------------
        /// <summary>
        /// Get the offsets that has been delivered in the upload session.
        /// </summary>
        public List<Int32> DeliveredOffsets
        {
            // Returns the live list, so adding to it changes this upload, and a later Dump saves
            // it.
            get { return deliveredOffsets; }
        }

        //--------------------------------------------------------------
        /// <summary>
        /// Get the destination that is uploading the file to. Simple string for now.
        /// </summary>
        public String Destination
        {
            get { return destination; }
        }
    }

    /// <summary>
    /// This class represents all upload sessions for a file.
    /// </summary>
    [Serializable]
    public class ActiveUploadsOfFile
    {
        /// <summary>
        /// Retries of a Load or Dump that meets an IOException: about a second of 10 ms pauses.
        /// </summary>
        private const int MAX_RETRIES = 100;

        /// <summary>
        /// Get the dictionary of ActiveUpload with Key is the destination.
        /// </summary>
        public Dictionary<Guid, ActiveUpload> ActiveUploads
        {
            get { return activeUploads; }
        }

        /// <summary>
        /// Keyed by Guid; the property returns this dictionary itself, so callers add and remove
        /// uploads on it directly.
        /// </summary>
        Dictionary<Guid, ActiveUpload> activeUploads;

        // Default constructor. Only provided for users who always use their own coders to load instance.
        public ActiveUploadsOfFile()
        {
            activeUploads = new Dictionary<Guid, ActiveUpload>();
        }

		//--------------------------------------------------------------
		/// <summary>
		/// This constructor is only provided for application loads ActiveUPload
		/// from the sytem.
		/// </summary>
		/// <param name="activeUploads"></param>
        public ActiveUploadsOfFile(Dictionary<Guid, ActiveUpload> activeUploads)
        {
            // Stores the given dictionary itself, without copying it.
            this.activeUploads = activeUploads;
        }

        //--------------------------------------------------------------
        /// <summary>
        /// Load ActiveUploadsOfFile from the sytem
        /// </summary>
        /// <param name="fileName">The file name only without path.</param>
        /// <param name="tempDirectory">The directory that holds the upload status file.</param>
        /// <param name="retry">The retries already made; callers leave it out.</param>
        /// <returns></returns>
        public static ActiveUploadsOfFile Load(String fileName, String tempDirectory, int retry = 0)
        {
            String uploadStatus = String.Format("{0}.uploadstatus", fileName);
            // For fileName a.dat and tempDirectory tmp the path is tmp\a.dat.uploadstatus.
            String path = Path.Combine(tempDirectory, uploadStatus);
            // Returned as is when no status file exists, so a first upload starts with an empty
            // map.
            ActiveUploadsOfFile uploads = new ActiveUploadsOfFile();
            // Load if any uploaded status has recorded in the system.    
            if(File.Exists(path))
            {
                DataContractSerializer f = new DataContractSerializer(typeof(ActiveUploadsOfFile));
                try
                {
                    using(Stream ss = File.OpenRead(path))
                    {
                        // The as cast yields null if the file holds some other root type, and a
                        // file that cannot be parsed throws a SerializationException, which is not
                        // caught here.
                        uploads = f.ReadObject(ss) as ActiveUploadsOfFile;
                    }
                }
                catch(IOException)
                {
                    // An IOException, such as the file being held open by a Dump, leads to a 10 ms
                    // pause and a fresh Load; after MAX_RETRIES retries it is passed on.
                    if (retry >= MAX_RETRIES) throw;
                    System.Threading.Thread.Sleep(10);
                    return Load(fileName, tempDirectory, retry + 1);
                }
            }
            return uploads;
        }

        //--------------------------------------------------------------
        /// <summary>
        /// Persist ActiveUploadsOfFile to the sytem
        /// </summary>
        /// <param name="fileName">The file name only without path.</param>
        /// <param name="tempDirectory">The directory that holds the upload status file.</param>
        /// <param name="retry">The retries already made; callers leave it out.</param>
        public static void Dump(ActiveUploadsOfFile uploads, String fileName, String tempDirectory, int retry = 0)
        {
            String uploadStatus = String.Format("{0}.uploadstatus", fileName);
            String path = Path.Combine(tempDirectory, uploadStatus);
            DataContractSerializer f = new DataContractSerializer(typeof(ActiveUploadsOfFile));
            try
            {
                // The file is emptied only once it is open, so each Dump writes the full map, not an
                // update; opened with FileMode.Create, Mono empties it even when a Load holding it
                // open makes the open fail.
                using(Stream ss = File.Open(path, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    ss.SetLength(0);
                    f.WriteObject(ss, uploads);
                }
            }
            catch(IOException)
            {
                // The stream is already closed by the using block; after 10 ms the whole write
                // starts again, up to MAX_RETRIES times, while other exceptions propagate.
                if (retry >= MAX_RETRIES) throw;
                System.Threading.Thread.Sleep(10);
                Dump(uploads, fileName, tempDirectory, retry + 1);
            }
        }
    }
}
