namespace DotUpdater
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Xml;

    /// <summary>
    /// Activates the updates of an RSS feed in the application folder,
    /// recording the guid of each activated item
    /// </summary>
    public class Updater
    {
        private readonly Logger logger;
        private readonly String feedUrl;
        private readonly String folder = AppDomain.CurrentDomain.BaseDirectory;
        private readonly List<XmlElement> pendingItems = new List<XmlElement>();
        private readonly WebClient client = new WebClient();

        /// <summary>
        /// Creates an updater for the feed; the logger may be null
        /// </summary>
        public Updater(Logger logger, String feedUrl)
        {
            this.logger = logger;
            this.feedUrl = feedUrl;
        }

        private String RecordFile
        {
            get { return Path.Combine(folder, "activated-updates.txt"); }
        }

        /// <summary>
        /// Downloads the feed and takes as pending each item not yet activated
        /// </summary>
        public void Load()
        {
            XmlDocument feed = new XmlDocument();
            using (Stream stream = client.OpenRead(feedUrl))
            {
                feed.Load(stream);
            }

            String[] activated = File.Exists(RecordFile) ? File.ReadAllLines(RecordFile) : new String[0];
            pendingItems.Clear();
            foreach (XmlElement item in feed.SelectNodes("/rss/channel/item"))
            {
                if (Array.IndexOf(activated, item["guid"].InnerText) < 0)
                {
                    pendingItems.Add(item);
                }
            }
        }

        /// <summary>
        /// Activates the pending items oldest first: the feed lists the newest first
        /// </summary>
        public void ResumePendingUpdates()
        {
            for (int i = pendingItems.Count - 1; i >= 0; i--)
            {
                String url = pendingItems[i]["enclosure"].GetAttribute("url");
                String guid = pendingItems[i]["guid"].InnerText;
                client.DownloadFile(url, Path.Combine(folder, Path.GetFileName(new Uri(url).LocalPath)));
                File.AppendAllText(RecordFile, guid + Environment.NewLine);
                if (logger != null)
                {
                    logger.Log("Activated update " + guid + " from " + url);
                }
            }

            pendingItems.Clear();
        }
    }
}
