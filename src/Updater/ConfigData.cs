using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Xml;

namespace Updater
{
    /// <summary>
    /// Manages all the values that can be loaded with a user config file
    /// </summary>
    public class ConfigData
    {
        /// <summary>
        /// These defaults stay when the matching element is absent. LocalExec stays null, so
        /// callers can tell "not set" from an empty element.
        /// </summary>
        private string myTitle = "Updater";
        private string mySite = "";
        private string myUsername = "anonymous";
        private string myPassword = "";
        private string mySiteDir = "";
        private string myUpdateFilename = "update.txt";
        private string myLocalExec = null;
        private List<string> myExcludeFiles = new List<string>();

        public string Title
        { get { return myTitle; } }
        public string Site
        { get { return mySite; } }
        public string Username
        { get { return myUsername; } }
        public string Password
        { get { return myPassword; } }
        public string SiteDir
        { get { return mySiteDir; } }
        public string UpdateFilename
        { get { return myUpdateFilename; } }
        public string LocalExec
        { get { return myLocalExec; } }
        public List<string> ExcludeFiles
        { get { return myExcludeFiles; } }
       

        /// <summary>
        /// Load the current settings from the user's config file
        /// </summary>
        /// <param name="xmlFilename"></param>
        /// <returns></returns>
        public bool initData(string xmlFilename)
        {
            //Load the config file
            XmlDocument doc = new XmlDocument();
            // Every failure below shows a message box and returns false. Values already read stay
            // in place, so a failed load can leave the object partly filled.
            FileStream stream;
            try
            {
                // FileShare.ReadWrite lets the file be read while another process holds it open
                // for writing.
                stream=File.Open(xmlFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            catch (Exception)
            {
                MessageBox.Show("Couldn't load the config file: " + xmlFilename, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            try
            {
                doc.Load(stream);
            }
            catch (Exception)
            {
                MessageBox.Show("Couldn't parse the config file: " + xmlFilename, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                stream.Close();
                return false;
            }
            // The document is fully in memory by now, so the file is released before any values
            // are read.
            stream.Close();

            //Get the config info from the config file
            try
            {
                //Get the title
                XmlNode oTitle = doc.SelectSingleNode("config_file/title");
                if (oTitle != null)
                {
                    myTitle = oTitle.InnerText;
                }

                //Get the FTP Site
                XmlNode oSite = doc.SelectSingleNode("config_file/site");
                // Site is the only required element. Every other element falls back to its
                // default.
                if (oSite != null)
                {
                    mySite = oSite.InnerText;
                }
                else
                {
                    MessageBox.Show("Config file didn't contain the FTP sitename", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                //Get the FTP Username
                XmlNode oUsername = doc.SelectSingleNode("config_file/user");
                if (oUsername != null)
                {
                    myUsername = oUsername.InnerText;
                }
                //Get the FTP Password
                XmlNode oPassword = doc.SelectSingleNode("config_file/password");
                if (oPassword != null)
                {
                    myPassword = oPassword.InnerText;
                }
                //Get the directory of the FTP site to update files from
                XmlNode oSiteDir = doc.SelectSingleNode("config_file/siteDir");
                if (oSiteDir != null)
                {
                    mySiteDir = oSiteDir.InnerText;
                }
                //Get the name of the file to look up on the FTP site to determine the patchlevel
                XmlNode oUpdateFile = doc.SelectSingleNode("config_file/siteFile");
                if (oUpdateFile != null)
                {
                    myUpdateFilename = oUpdateFile.InnerText;
                }
                //Get the name of a file to execute if a patch was applied
                XmlNode oLocalExec = doc.SelectSingleNode("config_file/localExec");
                if (oLocalExec != null)
                {
                    myLocalExec = oLocalExec.InnerText;
                }
                //Get the files to not update
                XmlNodeList oExcludeFiles = doc.SelectNodes("config_file/exclude");
                // Each exclude element adds one entry. FTPWorker matches entries exactly and
                // case-sensitively against relative paths such as "sub/file.txt".
                foreach (XmlNode exclude in oExcludeFiles)
                {
                    // Calling initData again appends to the existing list rather than replacing
                    // it.
                    myExcludeFiles.Add(exclude.InnerText);
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Invalid or missing values in config.xml file.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // Reached only when the file opened and parsed and a site element was present.
            return true;
        }
    }
}
