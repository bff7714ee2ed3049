/*
 * Helpers for splitting a string on a whole separator string, dropping empty strings, resizing an
 * array through a ref parameter and collecting file paths from a directory tree. None of them keep
 * state, and the array helpers build new arrays without changing their input.
 */
namespace CompactFrameworkHelperFunctions {
    using System;
    using System.Collections;
    using System.IO;

    class CF_HelperFunctions {
        /// <summary>
        /// Removes any empty entries from splitString
        /// </summary>
        public static string[] CF_RemoveEmptyEntries(string[] splitString) {
            // Returns null rather than an empty array, both for empty input and when every entry
            // is empty, so callers must check for null.
            if (splitString.Length == 0) {
                return null;
            }

            int i = 0;
            // A first pass counts the non-empty entries to size the result and a second pass
            // copies them in order: {"a","","b"} gives {"a","b"}.
            for (int j = 0; j < splitString.Length; j++) {
                if (String.Compare("", splitString[j]) != 0) {
                    i++;
                }
            }

            if (i == 0) {
                return null;
            }

            string[] result = new String[i];

            i = 0;
            for (int x = 0; x < splitString.Length; x++) {
                if (String.Compare("", splitString[x]) != 0) {
                    result[i] = splitString[x];
                    i++;
                }
            }

            return result;
        }

        /// <summary>
        /// Builds a new array of the same element type and reassigns the caller's variable:
        /// resizing 5 elements to 3 keeps the first three, and resizing to 8 leaves the last three
        /// at their default value.
        /// </summary>
        public static void CF_ResizeArray(ref Array a, int newSize) {
            Array aa = Array.CreateInstance(a.GetType().GetElementType(), newSize);
            int length = Math.Min(a.Length, newSize);
            if (length > 0) {
                Array.Copy(a, aa, length);
            }

            a = aa;
        }

        /// <summary>
        /// Appends matching paths to the caller's list without clearing it, creating the list if it
        /// is null, and adds nothing for a missing directory. An empty pattern means all files.
        /// Subdirectories are walked depth first, after the directory's own files.
        /// </summary>
        public static void CF_DirectoryGetFiles(string aDirectory, string searchPatern, ref ArrayList fileList, bool searchSubDirectories) {
            if (!Directory.Exists(aDirectory)) { return; }
            if (fileList == null) { fileList = new ArrayList(); }

            string[] files = null;
            if (searchPatern.Length != 0) {
                files = System.IO.Directory.GetFiles(aDirectory, searchPatern); 
            } else {
                files = System.IO.Directory.GetFiles(aDirectory); 
            }

            for (int i = 0; i < files.Length; i++) {
                fileList.Add(files[i]); 
            }

            string[] dirs = System.IO.Directory.GetDirectories(aDirectory);
            if (searchSubDirectories) {
                foreach (string aString in dirs) {
                    CF_DirectoryGetFiles(aString, searchPatern, ref fileList, searchSubDirectories);
                }
            }
        }


        /// <summary>
        /// Splits on the whole separator string and returns an empty array when either argument is
        /// null or empty. Splitting "a,,b" on "," gives "a", "" and "b", or just "a" and "b" when
        /// empty entries are removed. A leading separator gives a leading empty string, but a
        /// trailing one adds no empty entry, because the loop ends once the remainder is empty.
        /// </summary>
        public static string[] CF_SplitString(
            string stringToSplit,
            string stringToSplitOn,
            bool removeEmptyEntries) {
            if (stringToSplit == null) { return new string[0]; }
            if (stringToSplit.Length == 0) { return new string[0]; }

            if (stringToSplitOn == null) { return new string[0]; }
            if (stringToSplitOn.Length == 0) { return new string[0]; }

            string[] split = null;
            int index = stringToSplit.IndexOf(stringToSplitOn);
            // With no separator present, the input comes back as the only element.
            if (index < 0) {
                split = new string[1];
                split[0] = stringToSplit;
                return split;
            }

            ArrayList al = new ArrayList();
            al.Add(stringToSplit.Substring(0, index));

            stringToSplit = stringToSplit.Substring(index + stringToSplitOn.Length);
            while (stringToSplit.Length > 0) {
                index = stringToSplit.IndexOf(stringToSplitOn);
                if (index < 0) {
                    al.Add(stringToSplit);
                    break;
                }

                al.Add(stringToSplit.Substring(0, index));
                stringToSplit = stringToSplit.Substring(index + stringToSplitOn.Length);
            }


            index = al.Count;
            // When empty entries are removed, a first pass counts the non-empty parts so the
            // result is sized exactly.
            if (removeEmptyEntries) {
                index = 0;

                for (int i = 0; i < al.Count; i++) {
                    if (al[i].ToString().Length != 0) {
                        index++;
                    }
                }
            }

            split = new string[index];

            index = 0;
            for (int i = 0; i < al.Count; i++) {
                if (!removeEmptyEntries || al[i].ToString().Length != 0) {
                    split[index] = al[i].ToString();
                    index++;
                }
            }

            return split;
        }
    }
}
