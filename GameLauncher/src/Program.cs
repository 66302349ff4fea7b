/*
 * Loads launcher settings and a game list from an XML file in the application folder, tags every
 * link with UTM query parameters, and cuts the list to three games chosen by the current clock
 * second. cLauncherData.init must run before any getter: the base init stores the folder, loadXML
 * fills the fields and m_games from it, and only then are the logo, genre and per-game links
 * built. cLauncherDataVirtual returns fixed placeholder values, which cLauncherData overrides with
 * the loaded data.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;

using System.Windows.Forms;

namespace GameLauncher
{
    public class cGameData
    {
        /// <summary>
        /// These defaults stay in place until parse overwrites all four fields.
        /// </summary>
        public string m_name = "NONAME";
        public string m_img  = "NONE";
        public string m_link = "www.freegames.example";

        public string m_tag = "none";

        public cGameData()
        {
        }
        
        public void parse(XmlNode node)
        {
            // Throws if the node lacks any of name, img, link or tag; loadXML passes only elements
            // that hold all four.
            m_name = node.Attributes.GetNamedItem("name").InnerText;
            m_img  = node.Attributes.GetNamedItem("img" ).InnerText;
            m_link = node.Attributes.GetNamedItem("link").InnerText;

            m_tag = node.Attributes.GetNamedItem("tag").InnerText;
        }

        public void makeLink(string mainGameTag)
        {
            // Appends a query string whose source is the main game's tag and whose campaign is
            // this game's own tag. For example, link "a.html" with main tag "abc" and game tag
            // "t1" becomes "a.html?utm_source=abc&utm_medium=pc-pregame&utm_campaign=t1". Each
            // call appends again, so init calls it once per game.
            m_link = m_link + "?utm_source=" + mainGameTag + "&utm_medium=pc-pregame&utm_campaign=" + m_tag;
        }
    }

    /// <summary>
    /// Each getter returns a constant or a string built from the index, without reading any loaded
    /// data.
    /// </summary>
    public class cLauncherDataVirtual
    {
        protected string m_appPath;

        /// <summary>
        /// The stored folder is the base that loadXML combines with the data file's relative path.
        /// </summary>
        public virtual void init(string appPath)
        {
            m_appPath = appPath;
            System.Console.WriteLine("Path: " + m_appPath);
        }

        public virtual string getMainGameName()
        {
            return "Main Game";
        }

        public virtual string getLogoUrl()
        {
            return "http://www.freegames.example";
        }

        public virtual string getFreeGamesUrl()
        {
            return "http://www.freegames.example";
        }

        public virtual string getMainGameExe()
        {
            return "game.exe";
        }

        public virtual string getGameName(int gameIndex)
        {
            return "Game #" + gameIndex;
        }

        public virtual string getGameScreenshot(int gameIndex)
        {
            return "screenshot-" + gameIndex + ".jpg";
        }

        public virtual string getGameUrl(int gameIndex)
        {
            return "http://www.freegames.example";
        }
    }

    public class cLauncherData : cLauncherDataVirtual
    {
        /// <summary>
        /// These fields stay null if the file fails to load or lacks the matching element. In
        /// string concatenation a null adds nothing, so the URLs built in init still form.
        /// </summary>
        public string m_nextExe;

        public string m_gameName;
        public string m_gameTag;
        public string m_gameGenre;

        public string m_logoUrl;
        public string m_genreUrl;

        public List<cGameData> m_games = new List<cGameData>();

        public cLauncherData()
        {
        }

        public override void init(string appPath)
        {
            base.init(appPath);
            // Must run before the URLs below are built, because they read m_gameTag and
            // m_gameGenre, which only loadXML sets.
            loadXML();
            
            // create utm's
            m_logoUrl = "http://www.freegames.example/?utm_source=" + m_gameTag + "&utm_medium=pc-pregame&utm_campaign=logo";
            m_genreUrl = "http://www.freegames.example/category/" + m_gameGenre + ".html" + "?utm_source=" + m_gameTag + "&utm_medium=pc-pregame&utm_campaign=button";

            // Every loaded game is tagged before the list is cut to three, so the kept entries
            // already carry the UTM query.
            foreach (cGameData gameData in m_games)
            {
                gameData.makeLink(m_gameTag);
            }

            // get three games
            if (m_games.Count > 0)
            {
                // The minute is split into equal slots, one per game. With 5 games each slot is 12
                // seconds, so at second 50 the index is (int)(50 / 12) = 4.
                float secondsPerGame = 60f / m_games.Count;
                float sec = DateTime.Now.Second;

                int selectedGameIndex = (int)(sec / secondsPerGame);
                // Float rounding in sec / secondsPerGame could give an index equal to Count, so the index is
                // clamped to the last game.
                if(selectedGameIndex >= m_games.Count)
                {
                    selectedGameIndex = m_games.Count - 1;
                }

                Console.WriteLine(sec + " " + secondsPerGame + " " + selectedGameIndex);

                // update game list: only three games
                {
                    List<cGameData> gamesNew = new List<cGameData>();
                    // Takes the selected game and the two after it, wrapping past the end by
                    // subtracting Count once. With 5 games and a start of 4, the indices are 4, 0
                    // and 1.
                    for (int i = 0; i < 3; ++i)
                    {
                        int index = selectedGameIndex + i;
                        if (index >= m_games.Count)
                        {
                            index -= m_games.Count;
                        }

                        gamesNew.Add(m_games[index]);
                    }

                    // After this the index-based getters address positions 0 to 2 of the new list.
                    m_games = gamesNew;
                }
            }
            
        }

        public override string getMainGameName()
        {
            return m_gameName;
        }

        public override string getMainGameExe()
        {
            return m_nextExe;
        }

        public override string getLogoUrl()
        {
            return m_logoUrl;
        }
        
        public override string getFreeGamesUrl()
        {
            return m_genreUrl;
        }

        public override string getGameName(int gameIndex)
        {
            // gameIndex refers to the trimmed list that init built, not to the order in the file.
            return this.m_games[gameIndex].m_name;            
        }

        public override string getGameScreenshot(int gameIndex)
        {
            return this.m_games[gameIndex].m_img;
        }

        public override string getGameUrl(int gameIndex)
        {
            return this.m_games[gameIndex].m_link;
        }

        void loadXML()
        {
            /* READ XML */

            System.Console.WriteLine("loadXml: ");

            StreamReader f = null;

            string xmlData = "";
            // The data file sits in a subfolder of the application folder, and the relative part
            // uses a backslash separator.
            string fileName = Path.Combine(m_appPath, "game-shell-data\\data.xml");

            try
            {
                // The path is taken from the folder given to init.
                f = new StreamReader(fileName);
            }
            catch
            {
                System.Console.WriteLine("Can't load " + fileName);
                return;
            }

            // The whole file is read into a string and the reader is closed before parsing starts.
            xmlData = f.ReadToEnd();

            f.Close();

            XmlDocument xDoc = new XmlDocument();
            // With no resolver, LoadXml does not fetch external resources such as a referenced
            // DTD.
            xDoc.XmlResolver = null;
            try
            {
                xDoc.LoadXml(xmlData);
            }
            catch
            {
                System.Console.WriteLine("Can't parse xml!");
                return;
            }

            // Only the first data element in the document is scanned, and only its direct
            // children.
            XmlNodeList data = xDoc.GetElementsByTagName("data");

            // skip comments
            for (int i = 0; i < data[0].ChildNodes.Count; ++i)
            {
                XmlNode node = data[0].ChildNodes[i];

                if (node.NodeType == XmlNodeType.Comment)
                    continue;

                // Elements are matched by name. A repeated element overwrites the earlier value,
                // and unknown names are ignored.
                if (node.Name == "game-name")
                {
                    this.m_gameName = node.InnerText;
                }
                else
                if (node.Name == "game-genre")
                {
                    this.m_gameGenre = node.InnerText;
                }
                else
                if (node.Name == "next-exe")
                {
                    this.m_nextExe = node.InnerText;
                }
                else
                if (node.Name == "utm-tag")
                {
                    this.m_gameTag = node.InnerText;
                }
                else
                if (node.Name == "games-info")
                {
                    // Children are read in file order. Text, whitespace and comment nodes, as well
                    // as entries missing any of the four attributes, are skipped.
                    for (int j = 0; j < node.ChildNodes.Count; ++j)
                    {
                        cGameData game = new cGameData();
                        XmlNode gameNode = node.ChildNodes[j];

                        if (gameNode.NodeType != XmlNodeType.Element || gameNode.Attributes["name"] == null || gameNode.Attributes["img"] == null || gameNode.Attributes["link"] == null || gameNode.Attributes["tag"] == null)
                            continue;

                        game.parse(gameNode);

                        this.m_games.Add(game);
                    }
                }
            }

            System.Console.WriteLine("loadXml: Completed!");
        }

        /// <summary>
        /// Prints the main settings and then one line per game in the current list, so after init
        /// it shows only the three kept games.
        /// </summary>
        public void debugInfo()
        {
            System.Console.WriteLine(m_gameName + " " + m_gameGenre + " " + m_gameTag + " " + m_nextExe);

            foreach(cGameData gameData in m_games)
            {
                System.Console.WriteLine(gameData.m_name + " " + gameData.m_img + " " + gameData.m_link);
            }
        }
    }
}
