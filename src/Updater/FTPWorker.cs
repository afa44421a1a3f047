using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.ComponentModel;
using System.Xml;

namespace Updater
{
    /// <summary>
    /// This is a background worker that can either download all new files from
    /// an FTP site, or just a single file if there was a problem.
    /// </summary>
    class FTPWorker : BackgroundWorker
    {
        /// <summary>
        /// ftpName is the path under the site root and includes SiteDir. localName is relative to
        /// the current directory. bytes feeds the progress total. dateTime becomes the file's
        /// last-write time after download.
        /// </summary>
        public struct FileData
        {
            public string ftpName;
            public string localName;
            public long bytes;
            public DateTime dateTime;

            public FileData(string ftp, string local, long size, DateTime date)
            {
                ftpName = ftp;
                localName = local;
                bytes = size;
                dateTime = date;
            }
        }
        /// <summary>
        /// The list of files to download will determine the progress.
        /// </summary>
        List<FileData> myFiles = new List<FileData>();
        /// <summary>
        /// Assigning the list recomputes the byte total. Adding through the returned list, as the
        /// build methods do, leaves myBytes unchanged.
        /// </summary>
        public List<FileData> Files
        {
            get { return myFiles; }
            set 
            {
                myFiles = value;
                myBytes = 0;
                foreach(FileData oFile in myFiles)
                {
                    myBytes += oFile.bytes;
                }
            }
        }
        /// <summary>
        /// Total bytes of all listed files. While it is 0, no progress is reported.
        /// </summary>
        long myBytes = 0;


        public FTPWorker()
        {
            // ReportProgress throws unless WorkerReportsProgress is true. CancelAsync throws
            // unless WorkerSupportsCancellation is true.
            WorkerReportsProgress = true;
            WorkerSupportsCancellation = true;
        }

        /// <summary>
        /// Add a single file to download.
        /// </summary>
        /// <param name="file"></param>
        public void downloadFile(FileData file)
        {
            myFiles.Add(file);
            myBytes += file.bytes;
            // Every start adds another DoWork handler. A later run on the same instance invokes
            // every handler added so far.
            DoWork+=new DoWorkEventHandler(doDownload);
            RunWorkerAsync();
        }

        /// <summary>
        /// Run an FTP download for all files currently listed.
        /// </summary>
        public void downloadAllFiles()
        {
            DoWork += new DoWorkEventHandler(doDownload);
            RunWorkerAsync();
        }

        /// <summary>
        /// Runs the FTP download.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void doDownload(object sender, DoWorkEventArgs args)
        {
            // This count runs across the whole batch, so the percentage covers all files. Example:
            // files of 3000 and 1000 bytes, with 2048 bytes read, report 100*2048/4000 = 51.
            long bytesDownloaded = 0;

            foreach (FileData file in myFiles)
            {
                FileStream localFile=null;

                //Get the response from the server
                FtpWebResponse response=null;
                int retries = 0;
                string error="";
                bool missing = false;
                // Up to 5 attempts. The loop stops early when the error message contains 550, the
                // FTP code for an unavailable file.
                do
                {
                    //Create the request object
                    try
                    {
                        //Create the request
                        FtpWebRequest request = (FtpWebRequest)WebRequest.Create("ftp://" + Program.ourConfigData.Site+"/"+file.ftpName);
                        request.Credentials = new NetworkCredential(Program.ourConfigData.Username, Program.ourConfigData.Password);
                        //Set extra request options
                        request.UseBinary = true;
                        request.Method = WebRequestMethods.Ftp.DownloadFile;
                        request.UsePassive = true;

                        response = (FtpWebResponse)request.GetResponse();
                    }
                    catch (Exception e)
                    {
                        error = e.ToString();
                        missing = e.Message.Contains("550");
                        response = null;
                    }
                } while (response == null && !missing && ++retries < 5);
                if (response == null)
                {
                    //A file the site doesn't have (550) is skipped, as the read step does
                    if (missing)
                    {
                        continue;
                    }
                    args.Result = "Failed to download file: " + file.ftpName + "\nError:" + error;
                    // Any other failure ends the whole batch, and later files are not attempted.
                    // On success Result stays null.
                    return;
                }

                //Get the file from the FTP server
                try
                {
                    Stream responseStream = response.GetResponseStream();

                    //Create the local file
                    localFile = new FileStream(file.localName, FileMode.Create);

                    //Read the bytes from the file and process them
                    byte[] buffer = new byte[1024];
                    int bytesRead = 0;
                    while ((bytesRead=responseStream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        //If the user cancels then quit
                        if (CancellationPending)
                        {
                            // The local file is closed before it is deleted, because File.Delete
                            // fails on a file that is still open.
                            localFile.Close();
                            response.Close();
                            // With Cancel set, RunWorkerCompleted reports Cancelled, and reading
                            // Result there throws.
                            args.Cancel = true;
                            //Delete the local file since it's corrupt
                            try
                            {
                                File.Delete(file.localName);
                            }
                            catch (Exception)
                            {
                            }
                            return;
                        }

                        //Write the buffer to the local file
                        localFile.Write(buffer, 0, bytesRead);
                        bytesDownloaded += bytesRead;
                        //Report the current progress
                        if (myBytes > 0)
                        {
                            // Multiplying before dividing keeps integer division from truncating
                            // every value to 0. The arithmetic is in long, so large totals don't
                            // overflow int.
                            ReportProgress((int)(100 * bytesDownloaded / myBytes), "Downloading file: " + file.ftpName);
                        }
                    }
                    //Close the local file
                    localFile.Close();
                    // The timestamp is set only after the local file is closed, so closing can't
                    // overwrite it. The next build compares against this time.
                    responseStream.Close();
                    response.Close();

                    //Set the correct timestamp on the new file
                    File.SetLastWriteTime(file.localName, file.dateTime);
                }
                catch (Exception e)
                {
                    //Close the stream
                    if (localFile != null)
                    {
                        // An error whose message contains 550 moves on to the next file. Any other
                        // error ends the batch and deletes the partial file.
                        localFile.Close();
                    }
                    //Some sort of error happened
                    if (!e.Message.Contains("550"))
                    {
                        args.Result = "Failed to download file: " + file.ftpName + "\nError:" + e.Message;
                        //Delete the local file since it's corrupt
                        try
                        {
                            File.Delete(file.localName);
                        }
                        catch (Exception)
                        {
                        }
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Chooses between buildFileList and buildFileListFromXML
        /// </summary>
        public void buildFileList()
        {
            // The path is relative to the current directory that Main set. The choice is made
            // once, when the worker starts.
            if (File.Exists("FileList.xml"))
            {
                DoWork += new DoWorkEventHandler(doBuildFileListFromXML);
            }
            else
            {
                DoWork += new DoWorkEventHandler(doBuildFileList);
            }
            RunWorkerAsync();
        }

        /// <summary>
        /// Wrapper for buildFileList.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void doBuildFileList(object sender, DoWorkEventArgs args)
        {
            // A null Result means the list was built without error. Otherwise Result holds the
            // error text.
            args.Result = buildFileList("");
            if (CancellationPending)
            {
                args.Cancel = true;
            }
        }

        /// <summary>
        /// Build the list of files to grab from an FTP site directly.
        /// </summary>
        /// <param name="curDir"></param>
        /// <returns></returns>
        public string buildFileList(string curDir)
        {
            //Convert the dir to a local dir
            string localCurDir = Program.ourLocalDir + "/" + curDir;
            // curDir is "" at the root or ends in "/", e.g. "sub/". Names are appended to it
            // without adding a separator.
            string ftpCurDir = Program.ourConfigData.SiteDir + "/" + curDir;
            if (curDir.Length > 0 && !Directory.Exists(curDir))
            {
                // The directory is created both under the current directory and under the local
                // directory, so a download to the relative localName has a parent folder.
                Directory.CreateDirectory(curDir);
                Directory.CreateDirectory(localCurDir);
            }

            //Connect to FTP site
            FtpWebResponse response = null;
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create("ftp://" + Program.ourConfigData.Site+"/"+ftpCurDir);
            request.UseBinary = true;
            request.Credentials = new NetworkCredential(Program.ourConfigData.Username, Program.ourConfigData.Password);
            request.UsePassive = true;
            request.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
            //Get the response from the server
            int retries = 0;
            string error = "";
            do
            {
                try
                {
                    response = (FtpWebResponse)request.GetResponse();
                }
                catch(Exception e)
                {
                    error = e.ToString();
                    response = null;
                }
            } while (response == null && ++retries < 3);
            if (response == null)
            {
                return "Error while getting directory list from FTP Site: "+error;
            }

            try
            {
                StreamReader reader = new StreamReader(response.GetResponseStream());
                List<string> dirs = new List<string>();

                while (!reader.EndOfStream)
                {
                    if (CancellationPending)
                    {
                        reader.Close();
                        response.Close();
                    }

                    //Get a line from the server
                    string line = reader.ReadLine();
                    //Check for a directory and parse the name
                    string name = line.Substring(56);
                    // Listing lines are read by fixed columns. The name starts at column 56, the
                    // size is in 33..41, the month and day start at 43, and the time or year
                    // starts at 50.
                    if (name == "." || name == ".." || Program.ourConfigData.ExcludeFiles.Contains(curDir + name))
                    {
                        continue;
                    }
                    //Only take entries that stay inside the update directories
                    if (!isInsideDir(".", curDir + name) || !isInsideDir(Program.ourLocalDir, curDir + name))
                    {
                        continue;
                    }
                    // Subdirectories are collected and visited only after this listing is closed,
                    // so only one response is open at a time.
                    if (line[0] == 'd')
                    {
                        dirs.Add(name);
                        continue;
                    }
                    //File found
                    else
                    {
                        //Parse the size
                        long size = Int64.Parse(line.Substring(33, 9));
                        //Parse the datetime
                        DateTime date;
                        //Check whether the listing shows a time of day instead of a year
                        if (line[52] == ':')
                        {
                            // A ':' at column 52 means the line shows HH:mm instead of a year, so
                            // the parsed date takes the current year. Example: "Dec 30 10:00" read
                            // on Jan 5 lands in the future and is moved back one year.
                            date = DateTime.Parse(line.Substring(43, 6));
                            TimeSpan time = TimeSpan.Parse(line.Substring(50, 5));
                            date=date.Add(time);
                            //Check if this is actually from last year
                            if (date.CompareTo(DateTime.Now) > 0)
                            {
                                date = date.AddYears(-1);
                            }
                        }
                        else
                        {
                            // These 12 characters hold the month, day and year.
                            date = DateTime.Parse(line.Substring(43, 12));
                        }
                        FileInfo local = new FileInfo(localCurDir + name);
                        //Adjust for time zone, and add a few seconds since exact seconds can't be set
                        DateTime localDate = local.LastWriteTime;
                        // During daylight saving time the local time is moved back an hour before
                        // it is compared with the listing time.
                        if (TimeZone.CurrentTimeZone.IsDaylightSavingTime(localDate))
                        {
                            localDate = localDate.AddHours(-1);
                        }
                        // The listing has minute precision only. Example: local 10:00:55 becomes
                        // 10:01:05, so a file listed at 10:01 is not fetched again.
                        if (localDate.Second >= 50)
                        {
                            localDate = localDate.AddSeconds(10);
                        }
                        //Add this to the list if we don't have it or it's modified
                        if (!local.Exists || localDate.CompareTo(date) < 0)
                        {
                            myFiles.Add(new FileData(ftpCurDir + name, curDir + name, size, date));
                        }
                    }
                }
                reader.Close();
                response.Close();
                //Descend through all the directories
                foreach (string dir in dirs)
                {
                    // The first error from any subdirectory stops the walk and is returned.
                    string errorMsg = buildFileList(curDir + dir + "/");
                    if (errorMsg != null)
                    {
                        return errorMsg;
                    }
                }
            }
            catch (Exception e)
            {
                return "Error parsing FTP directory listing: "+e.ToString();
            }

            return null;
        }

        /// <summary>
        /// Wrapper for buildFileListFromXML
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void doBuildFileListFromXML(object sender, DoWorkEventArgs args)
        {
            XmlDocument doc = new XmlDocument();
            // Load errors are not caught here. The worker reports them through
            // RunWorkerCompleted's Error.
            doc.Load("FileList.xml");
            args.Result = buildFileListFromXML("", doc.DocumentElement);
            if (CancellationPending)
            {
                args.Cancel = true;
            }
        }

        /// <summary>
        /// Build the list of files to grab from an XML file listing made of
        /// File and Directory elements; all other nodes are ignored.
        /// </summary>
        /// <param name="curDir"></param>
        /// <param name="dirElement"></param>
        /// <returns></returns>
        public string buildFileListFromXML(string curDir, XmlElement dirElement)
        {
            //Convert the dir to a local dir
            string localCurDir = Program.ourLocalDir + "/" + curDir;
            // Both the local copy and the current-directory copy of the folder are created.
            if (curDir.Length > 0 && !Directory.Exists(localCurDir))
            {
                Directory.CreateDirectory(localCurDir);
            }
            if (curDir.Length > 0 && !Directory.Exists(curDir))
            {
                Directory.CreateDirectory(curDir);
            }

            //For each node in the directory element
            foreach (XmlNode node in dirElement.ChildNodes)
            {
                //We're only interested in files and directories
                if (node.Name == "File")
                {
                    XmlElement element = node as XmlElement;
                    // Size and Date are required attributes, and Date holds DateTime ticks. A
                    // missing one makes Parse throw, and nothing in this method catches it.
                    long size = Int64.Parse(element.GetAttribute("Size"));
                    DateTime datetime=new DateTime(Int64.Parse(element.GetAttribute("Date")));
                    string filename = node.InnerText;
                    //Check if this file is excluded
                    if (Program.ourConfigData.ExcludeFiles.Contains(curDir + filename))
                    {
                        continue;
                    }
                    //Only take files that stay inside the update directories
                    if (!isInsideDir(".", curDir + filename) || !isInsideDir(Program.ourLocalDir, curDir + filename))
                    {
                        continue;
                    }
                    //Get the local file's time
                    FileInfo local = new FileInfo(localCurDir + filename);
                    DateTime localTime = local.LastWriteTime;
                    // One minute of tolerance. Example: local 10:00:30 becomes 10:01:30, which is
                    // not older than a listed 10:01:00, so the file is skipped.
                    localTime = localTime.AddMinutes(1);
                    
                    //If the file doesn't exist or it is older than the listed datetime, add it
                    if (!local.Exists || localTime.CompareTo(datetime)<0)
                    {
                        myFiles.Add(new FileData(Program.ourConfigData.SiteDir + "/" + curDir + filename, curDir+filename,size,datetime));
                    }
                }
                else if (node.Name == "Directory")
                {
                    //Directory names are checked before descending
                    //Descend into directory
                    string subDir = curDir + node.FirstChild.InnerText + "/";
                    // The directory's name is its first child's text, so the name must come before
                    // any nested elements.
                    if (!isInsideDir(".", subDir) || !isInsideDir(Program.ourLocalDir, subDir))
                    {
                        continue;
                    }
                    string errorMsg = buildFileListFromXML(subDir, node as XmlElement);
                    if (errorMsg!=null)
                    {
                        return errorMsg;
                    }
                }
            } 
            return null;
        }

        /// <summary>
        /// Checks that a relative path resolves to a location inside the given directory.
        /// </summary>
        private static bool isInsideDir(string baseDir, string relPath)
        {
            try
            {
                // The trailing separator keeps a sibling from matching. Example: base "C:\data"
                // becomes "C:\data\", so "C:\data2\f" fails. A path that resolves to the base
                // itself also fails.
                string basePath = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // If relPath is rooted, Combine returns it unchanged, and the prefix check then
                // rejects it when it lies outside.
                string fullPath = Path.GetFullPath(Path.Combine(baseDir, relPath));
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Paths that GetFullPath rejects count as outside, so their entry is skipped.
                return false;
            }
        }
    }
}
