/*
 * Tracks which news items the user has already read and filters incoming news against that record.
 * NewsManager keeps one process-wide XML log of read ids. Initialize loads or creates it, and
 * every MarkAsRead writes it back to disk. Initialize has to run first, because IsRead and
 * MarkAsRead work on the static document it builds. NewsCollection.FromXml parses a feed, asks
 * NewsManager.IsRead about each news id, drops read items from its own document and keeps the
 * unread ids, so GetXml and GetUnreadNews then expose only unread news.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using log4net;
using System.Configuration;

namespace PelteMex.LiveUpdate.DataAccess
{
    public class NewsCollection
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(NewsCollection));

        /// <summary>
        /// Feed from the last FromXml call, with read items already removed; GetXml returns this
        /// same object, so a later FromXml changes what earlier callers hold.
        /// </summary>
        private XmlDocument xmlNews;
        private List<string> unreadNews;

        #region - Properties -

        public int UnreadNewsCount
        {
            get
            {
                int val = 0;
                if (this.unreadNews != null)
                    val = this.unreadNews.Count;
                return val;
            }
        }
        #endregion

        #region - Constructors -
        public NewsCollection()
        {
            this.xmlNews = new XmlDocument();
            // A null resolver keeps the parser from fetching external resources such as external
            // DTDs referenced by the feed.
            this.xmlNews.XmlResolver = null;
            this.unreadNews = new List<string>();
        }
        #endregion

        #region - Methods -

        public void FromXml(string news)
        {
            try
            {
                // Cleared before parsing, so a feed that fails to load leaves zero unread ids
                // rather than those of the previous feed.
                this.unreadNews.Clear();

                this.xmlNews.LoadXml(news);
                XmlNodeList newsNodeList = this.xmlNews.SelectNodes("//news");
                

                if (newsNodeList != null)
                {
                    string newsId;

                    // The matches are copied into a list first because nodes are removed from the
                    // document inside the loop.
                    foreach (XmlNode newsNode in newsNodeList.Cast<XmlNode>().ToList())
                    {
                        // A news element with no id attribute throws here; the catch below ends
                        // the loop and keeps only the ids collected up to that point.
                        newsId = newsNode.Attributes["id"].Value;                        
                        if (NewsManager.IsRead(newsId))
                        {
                            newsNode.ParentNode.RemoveChild(newsNode);
                        }
                        else
                        {
                            this.unreadNews.Add(newsId);
                        }
                    }
                }                
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }           
        }

        public XmlDocument GetXml()
        {
            return this.xmlNews;
        }

        public List<string> GetUnreadNews()
        {
            return this.unreadNews;
        }

        #endregion
    }

    public class NewsManager
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(NewsManager));

        private static string logFileName;
        private static XmlDocument readNews;
        private static XmlElement documentRoot;

        #region - Methods -

        /// <summary>
        /// Resolves the log path and loads or creates the read-news document. For example, with no
        /// readNewsLogPath setting and userAppDataPath "D:\data", the log is
        /// "D:\data\readNews.xml"; a rooted setting is used unchanged.
        /// </summary>
        public static void Initialize(string userAppDataPath)
        {
            try
            {
                string filename = ConfigurationManager.AppSettings["readNewsLogPath"];
                if (string.IsNullOrEmpty(filename))
                {
                    filename = "readNews.xml";
                }

                if (Path.IsPathRooted(filename))
                {
                    logFileName = filename;
                }
                else
                {
                    logFileName = Path.Combine(userAppDataPath, filename);
                }
                readNews = new XmlDocument();
                readNews.XmlResolver = null;

                if (File.Exists(logFileName))
                {
                    readNews.Load(logFileName);
                }
                else
                {
                    // The internal DTD declares the id attribute of read as type ID, which is what
                    // lets XmlDocument.GetElementById find records in IsRead and MarkAsRead.
                    string docType = "<!ELEMENT news (read*) >" + "\r\n" +
                                 "<!ELEMENT read (#PCDATA) >" + "\r\n" +
                                 "<!ATTLIST read" + "\r\n" +
                                    "    id ID #REQUIRED" + "\r\n" +
                                    "    readDate CDATA #REQUIRED" + "\r\n" +
                                 ">";

                    documentRoot = readNews.CreateElement("news");
                    XmlDocumentType documentType = readNews.CreateDocumentType("news", null, null, docType);
                    readNews.AppendChild(documentType);
                    readNews.AppendChild(documentRoot);
                    readNews.Save(logFileName);
                }
                // Taken from the loaded or new document so MarkAsRead can append under the
                // existing root.
                documentRoot = readNews.DocumentElement;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Returns false when no record matches, and also when the lookup throws, for example if
        /// Initialize never ran and readNews is null.
        /// </summary>
        public static bool IsRead(string newsId)
        {
            bool isRead = false;

            try
            {
                XmlElement record = readNews.GetElementById(newsId);
                if (record != null)
                {
                    isRead = true;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }           

            return isRead;
        }
        
        /// <summary>
        /// Adds a read record for a new id, or refreshes the readDate of an existing one, then
        /// saves the whole log to disk on every call.
        /// </summary>
        public static void MarkAsRead(string newsId)
        {
            try
            {
                XmlElement record = readNews.GetElementById(newsId);
                if (record == null)
                {
                    XmlElement news = readNews.CreateElement("read");

                    XmlAttribute newsIdAttribute = readNews.CreateAttribute("id");
                    newsIdAttribute.Value = newsId;

                    XmlAttribute readDateAttribute = readNews.CreateAttribute("readDate");
                    readDateAttribute.Value = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                    news.Attributes.Append(newsIdAttribute);
                    news.Attributes.Append(readDateAttribute);

                    documentRoot.AppendChild(news);
                }
                else
                {
                    record.Attributes["readDate"].Value = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                }
                readNews.Save(logFileName);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }  
        }
        #endregion
    }
}
