/*
 * KeyValueFile keeps string settings in a SortedList keyed by name and stores them in a text file
 * of key=value lines. Load reads lines into the list. The typed getters convert the stored text
 * and write the default back whenever a key is missing or cannot be parsed. Save writes every
 * entry, in sorted key order, to the last file name given to Load or SaveAs. The finalizer also
 * calls Save, so unsaved changes reach the file when the object is collected.
 */
namespace PeltaDex.Core.ProgramServices {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net.NetworkInformation;
    using System.Windows.Forms;
    using Microsoft.Win32;
    using GalviVia;

    public class KeyValueFile
    {
        /// <summary>
        /// The SortedList keeps keys ordered, which fixes the order of the lines Save writes.
        /// </summary>
        protected System.Collections.SortedList data = null;
        protected string filename = null;
        protected bool dataLoaded = false;

        public KeyValueFile()
        {
            Init();
            return;
        }
        //-----
        public KeyValueFile(string filename)
        {
            Init();
            Load(filename);
            return;
        }
        //-----
        ~KeyValueFile()
        {
            // Writes the current entries, including defaults added by the getters, whenever the
            // object is collected and a file name is set.
            Save();
            return;
        }
        //-----
        protected virtual void Init()
        {
            data = new System.Collections.SortedList();
            dataLoaded = false;
            filename = null;
            return;
        }
        //-----
        public bool Load(string filename)
        {
            // Returns true only if the list holds any entry afterwards. Entries already in the
            // list are not cleared, so they count too, and any read error is swallowed and
            // reported as false.
            bool goodLoadFlag = false;
            bool eofFlag = false;
            string s;
            System.IO.StreamReader streamReader = null;
            // The name is kept even if reading fails, so a later Save creates or overwrites this
            // file.
            this.filename = filename;
            try
            {
                streamReader = new System.IO.StreamReader(filename);
                while (!eofFlag)
                {
                    s = streamReader.ReadLine();
                    if (s != null)
                    {
                        // Only lines that start with a letter or digit are used, so comment and
                        // indented lines are skipped. A line must hold exactly one '=': "port =
                        // 80" stores "port" as "80", while "a=b=c" is ignored.
                        if (s.Length > 0 && Char.IsLetterOrDigit(s, 0))
                        {
                            string[] perms = s.Split('=');
                            if (perms.Length == 2)
                            {
                                string keyString = perms[0].Trim();
                                string valueString = perms[1].Trim();
                                SetString(keyString, valueString);
                            }
                        }
                    }
                    else
                    {
                        eofFlag = true;
                    }
                }
                if (data.Count > 0) goodLoadFlag = true;
            }
            catch (Exception)
            {
            }
            finally
            {
                if (streamReader != null) streamReader.Close();
            }
            dataLoaded = goodLoadFlag;
            return (goodLoadFlag);
        }
        //-----
        public bool Save()
        {
            bool goodSaveFlag = false;
            System.IO.StreamWriter streamWriter = null;
            try
            {
                // Nothing is written until a file name has been given; the file is replaced as a
                // whole, and write errors are swallowed.
                if (filename != null)
                {
                    streamWriter = new System.IO.StreamWriter(filename);
                    string valueString;
                    foreach (string keyString in data.Keys)
                    {
                        valueString = (string)data[keyString];
                        streamWriter.WriteLine(keyString + "=" + valueString);
                    }
                    goodSaveFlag = true;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (streamWriter != null) streamWriter.Close();
            }
            return (goodSaveFlag);
        }
        //-----
        public bool SaveAs(string filename)
        {
            this.filename = filename;
            return (Save());
        }
        //-----
        public virtual string GetString(string keyString, string defaultString)
        {
            string valueString = null;
            string k = keyString;
            if (data.ContainsKey(k))
                valueString = (string)data[k];
            // A missing key with a non-null default stores that default, so the next Save writes
            // it; a null default returns null and stores nothing.
            if (valueString == null)
            {
                if (defaultString != null)
                {
                    valueString = defaultString;
                    Set(keyString, valueString);
                }
            }
            return (valueString);
        }
        //-----
        public virtual int GetInt(string keyString, int defaultValue)
        {
            string valueString;
            int valueInt = defaultValue;
            // The default is passed in as text, so a missing key is stored as that number. If the
            // stored text does not parse, the default is returned and written back: "abc" with a
            // default of 80 returns 80 and stores "80".
            valueString = GetString(keyString, defaultValue.ToString());
            try
            {
                valueInt = Convert.ToInt32(valueString.Trim());
            }
            catch (Exception)
            {
                Set(keyString, valueInt);
            }
            return (valueInt);
        }
        //-----
        public virtual double GetDouble(string keyString, double defaultValue)
        {
            string valueString;
            double valueDouble = defaultValue;
            valueString = GetString(keyString, defaultValue.ToString());
            try
            {
                valueDouble = Convert.ToDouble(valueString.Trim());
            }
            catch (Exception)
            {
                Set(keyString, valueDouble);
            }
            return (valueDouble);
        }
        //-----
        public virtual bool GetBool(string keyString, bool defaultBool)
        {
            string valueString;
            bool valueBool = defaultBool;
            valueString = GetString(keyString, defaultBool.ToString());
            // Matching is case-insensitive, and any other text, such as "maybe", returns the
            // default and stores it. A default stored through GetString is "True" or "False",
            // which lowercase to recognised tokens.
            switch (valueString.ToLower())
            {
                case "1": valueBool = true; break;
                case "y": valueBool = true; break;
                case "yes": valueBool = true; break;
                case "on": valueBool = true; break;
                case "true": valueBool = true; break;
                case "0": valueBool = false; break;
                case "n": valueBool = false; break;
                case "no": valueBool = false; break;
                case "off": valueBool = false; break;
                case "false": valueBool = false; break;
                default: Set(keyString, valueBool); break;
            }
            return (valueBool);
        }
        //-----
        protected virtual bool Set(string keyString, object valueItem)
        {
            // Every value is kept as its ToString text, so typed setters and getters round-trip
            // through strings.
            if (data.ContainsKey(keyString) == true)
            {
                data[keyString] = valueItem.ToString();
            }
            else
            {
                data.Add(keyString, valueItem.ToString());
            }
            return true;
        }
        //-----
        public virtual bool SetString(string keyString, string valueString)
        {
            // A null or empty key is ignored, yet the method still reports true.
            if (keyString != null && keyString != "")
            {
                Set(keyString, valueString);
            }
            return (true);
        }
        //-----
        public virtual bool SetInt(string keyString, int valueInt)
        {
            return (SetString(keyString, valueInt.ToString()));
        }
        //-----
        public virtual bool SetBool(string keyString, bool valueBool)
        {
            return (SetString(keyString, valueBool.ToString()));
        }
        //-----
        public virtual bool SetDouble(string keyString, double valueDouble)
        {
            return (SetString(keyString, valueDouble.ToString()));
        }
        //-----
    }
}
