/*
 * Keeps the game's persistent options (music and sound toggles, the best time per puzzle and
 * difficulty, and a list of save names) in an XML file named settings.dat inside the storage
 * container. ReadSettings loads the file into memory, creating a default one first if it is
 * absent, and the property getters call it lazily while read is still false. Every change goes
 * through WriteSetting, which rebuilds the whole document from memory and overwrites the file. All
 * public members lock on the instance, and because Monitor locks are reentrant, the getters and
 * setters can call ReadSettings and WriteSetting while already holding the lock.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Input;
using System.IO;
using System.Xml;

namespace Puzzlix
{
    /// <summary>
    /// One best-time entry; the puzzle and difficulty it belongs to live in the Settings dictionary
    /// key, not here.
    /// </summary>
    public class HighScore
    {
        public string GamerTag;
        public int time;
        public HighScore() { }
        public HighScore(string gamerTag, int time)
        {
            this.GamerTag = gamerTag;
            this.time = time;
        }
    }
    public class Settings
    {
        StorageDevice device;
        /// <summary>
        /// Set only after a full load; WriteSetting refuses to write while it is false, so the file
        /// is never replaced by an unloaded, empty state.
        /// </summary>
        bool read;
        bool sfx;
        bool music;
        /// <summary>
        /// Keyed by Point(puzzle, difficulty), e.g. puzzle 3 on difficulty 2 is Point(3, 2).
        /// </summary>
        Dictionary<Point, HighScore> hscores;
        List<string> saveGames;
        public string settingsPath;
        void Clear()
        {
            this.read = false;
            this.sfx = true;
            this.music = true;
            this.hscores.Clear();
            this.saveGames.Clear();
        }
        public Settings(StorageDevice device)
        {
            read = false;
            sfx = false;
            music = false;
            this.hscores = new Dictionary<Point, HighScore>();
            this.saveGames = new List<string>();
            this.device = device;
        }
        public void ReadSettings()
        {
            lock (this)
            {
                // Without a connected device nothing is loaded and read stays false, so later
                // getters retry and return the constructor's defaults of false.
                if (!device.IsConnected)
                    return;
                StorageContainer container = device.OpenContainer("Puzzlix");
                settingsPath = container.Path;

                string filePath = Path.Combine(container.Path, "settings.dat");
                if (!File.Exists(filePath))
                {
                    StreamWriter writer = File.CreateText(filePath);
                    writer.WriteLine("<Root><Sound><Music>True</Music><SFX>True</SFX></Sound></Root>");
                    writer.Close();
                    writer.Dispose();
                }

                StreamReader reader = File.OpenText(filePath);
                XmlDocument doc = new XmlDocument();
                string text = reader.ReadToEnd();
                reader.Close();
                doc.LoadXml(text);

                // The first child of the document is taken as the root; element names are matched
                // case-insensitively and unknown elements are skipped.
                XmlNode node = doc.ChildNodes[0];
                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.LocalName.ToLower() == "sound")
                    {
                        foreach (XmlNode child2 in child.ChildNodes)
                        {
                            if (child2.LocalName.ToLower() == "music")
                            {
                                this.music = bool.Parse(child2.InnerText);
                            }
                            else if (child2.LocalName.ToLower() == "sfx")
                            {
                                this.sfx = bool.Parse(child2.InnerText);
                            }
                        }
                    }
                    else if (child.LocalName.ToLower() == "scores")
                    {
                        foreach (XmlNode child2 in child.ChildNodes)
                        {
                            if (child2.LocalName.ToLower() == "score")
                            {
                                HighScore hscore = new HighScore();
                                // Missing Puzzle or Difficulty elements leave that coordinate at
                                // 0, and a missing Time leaves the time at 0.
                                Point key = new Point(0, 0);
                                foreach (XmlNode child3 in child2.ChildNodes)
                                {
                                    if (child3.LocalName.ToLower() == "puzzle")
                                    {
                                        key.X = int.Parse(child3.InnerText);
                                    }
                                    else if (child3.LocalName.ToLower() == "difficulty")
                                    {
                                        key.Y = int.Parse(child3.InnerText);
                                    }
                                    else if (child3.LocalName.ToLower() == "gamertag")
                                    {
                                        hscore.GamerTag = child3.InnerText;
                                    }
                                    else if (child3.LocalName.ToLower() == "time")
                                    {
                                        hscore.time = int.Parse(child3.InnerText);
                                    }
                                }
                                // Dictionary.Add throws on a key already present, so a file with
                                // two Score entries for the same puzzle and difficulty fails to
                                // load and read stays false.
                                hscores.Add(key, hscore);
                            }
                        }
                    }
                    else if (child.LocalName.ToLower() == "saves")
                    {
                        foreach (XmlNode child2 in child.ChildNodes)
                        {
                            if (child2.LocalName.ToLower() == "save")
                            {
                                this.saveGames.Add(child2.InnerText);
                            }
                        }
                    }
                }
                container.Dispose();
                read = true;
            }
        }
        /// <summary>
        /// Records a time only if no entry exists for this puzzle and difficulty or the new time
        /// beats the stored one, and returns whether it was stored. Ties keep the older entry: with
        /// 90 stored, 90 returns false, while 85 replaces it and returns true.
        /// </summary>
        public bool AddHighScore(int puzz, int diff, string gamerTag, int time)
        {
            bool retVal;
            lock (this)
            {
                Point key = new Point(puzz, diff);
                if (hscores.ContainsKey(key))
                {
                    if (time < hscores[key].time)
                    {
                        hscores[key].time = time;
                        hscores[key].GamerTag = gamerTag;
                        WriteSetting();
                        retVal = true;
                    }
                    else
                    {
                        retVal = false;
                    }
                }
                else
                {
                    hscores.Add(key, new HighScore(gamerTag, time));
                    WriteSetting();
                    retVal = true;
                }
            }
            return retVal;
        }
        /// <summary>
        /// Returns the stored object itself, not a copy, or null when that puzzle and difficulty
        /// has no score.
        /// </summary>
        public HighScore GetHighScore(int puzz, int diff)
        {
            HighScore retVal;
            lock (this)
            {
                Point key = new Point(puzz, diff);
                if (hscores.ContainsKey(key))
                {
                    retVal = hscores[key];
                }
                else
                {
                    retVal = null;
                }
            }
            return retVal;
        }
        public void WriteSetting()
        {
            lock (this)
            {
                if (!device.IsConnected)
                    return;
                if (!read)
                    return;

                StorageContainer container = device.OpenContainer("Puzzlix");
                settingsPath = container.Path;

                string filePath = Path.Combine(container.Path, "settings.dat");

                // Concatenating a bool gives True or False, which bool.Parse in ReadSettings
                // accepts, so the values round-trip.
                string setting = "<Root><Sound><Music>" + this.music + "</Music><SFX>" + this.sfx +
                    "</SFX></Sound><Scores>";

                foreach (Point p in hscores.Keys)
                {
                    HighScore hscore = hscores[p];
                    setting += "<Score><Puzzle>" + p.X + "</Puzzle><Difficulty>" + p.Y +
                        "</Difficulty><Gamertag>" + hscore.GamerTag + "</Gamertag><Time>" + hscore.time + "</Time></Score>";
                }
                setting += "</Scores><Saves>";

                foreach (string s in this.saveGames)
                {
                    setting += "<Save>" + s + "</Save>";
                }

                setting += "</Saves></Root>";
                // CreateText truncates any existing file, so the whole settings document is
                // replaced on every write.
                StreamWriter writer = File.CreateText(filePath);
                writer.Write(setting);
                writer.Flush();
                writer.Close();
                container.Dispose();
            }
        }

        public bool PlayMusic
        {
            get
            {
                bool retVal;
                lock (this)
                {
                    // The first get triggers the load; if the device is disconnected, this retries
                    // on each get.
                    if (!read)
                        ReadSettings();
                    retVal = this.music;
                }
                return retVal;
            }
            set
            {
                lock (this)
                {
                    this.music = value;
                    // Persists immediately, but if settings were never read, the write is skipped
                    // and the change lives only in memory.
                    WriteSetting();
                }
            }
        }

        public List<string> Saves
        {
            get
            {
                List<string> retVal;
                lock (this)
                {
                    if (!read)
                        ReadSettings();
                    // Hands out the live list; adding to it changes the stored saves, but nothing
                    // is written until another write happens.
                    retVal = saveGames;
                }
                return retVal;
            }
            set
            {
                lock (this)
                {
                    this.saveGames = value;
                    WriteSetting();
                }
            }
        }

        public bool PlaySound
        {
            get
            {
                bool retVal;
                lock (this)
                {
                    if (!read)
                        ReadSettings();
                    retVal = this.sfx;
                }
                return retVal;
            }
            set
            {
                lock (this)
                {
                    this.sfx = value;
                    WriteSetting();
                }
            }
        }
    }
}
