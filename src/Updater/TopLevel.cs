/*
 * In upload mode, the form writes the current directory tree to FileList2.xml and stops. Otherwise
 * it chains FTPWorker background jobs, each started from the completion handler of the previous
 * one: update notes, file list, building the list of files, downloading them. It then moves each
 * downloaded file from update_temp into the local directory. Every stage replaces the shared
 * myWorker field, so the Cancel button always reaches the running job. The button text doubles as
 * state: "Cancel" while working, "Done" after an error or upload, "OK" after success or
 * cancellation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace Updater
{
    public class TopLevel : Form
    {
        private FTPWorker myWorker;
        /// <summary>
        /// Last download percentage seen, so the bar and status change only when the percentage
        /// moves.
        /// </summary>
        private long oldPercent;

        public TopLevel( bool upload )
        {
            InitializeComponent();
            this.Text = Program.ourConfigData.Title;
            if( upload )
            {
                XmlDocument doc = new XmlDocument();
                XmlElement rootElement = doc.CreateElement("FileList");
                doc.AppendChild( rootElement );
                // An empty directory name stands for the root of the current directory.
                buildLocalXML( doc, rootElement, "" );
                doc.Save( "FileList2.xml" );
                myTextBox.AppendText(Directory.GetCurrentDirectory() + "/FileList2.xml created!");
                myDoneBtn.Text = "Done";
            }
            else
            {
                myStatus.Text = "Downloading update information...";
                myWorker = new FTPWorker();
                myWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler( updateFileRead );
                // Update notes land in tmp_update.txt, which updateFileRead reads and deletes.
                myWorker.downloadFile( new 
                    FTPWorker.FileData( Program.ourConfigData.UpdateFilename,
                                        "tmp_update.txt",
                                        0,
                                        DateTime.Now ) );
            }
        }

        public void addMessage( string text )
        {
            // Converts bare "\n" to the "\r\n" the TextBox needs. Text already using "\r\n" would
            // become "\r\r\n", which the next line restores. For example, "a\r\nb\nc" becomes
            // "a\r\r\nb\r\nc" and then "a\r\nb\r\nc".
            text = text.Replace( "\n", "\r\n" );
            text = text.Replace( "\r\r\n", "\r\n" );
            myTextBox.AppendText( text );
        }

        private void updateFileRead( object sender, RunWorkerCompletedEventArgs e )
        {
            // Every completion handler uses the same three-way check. Cancelled sets "OK" and runs
            // onDoneBtn to close the form. A non-null Result is shown as error text. Otherwise the
            // next stage starts.
            if( e.Cancelled )
            {
                myStatus.Text = "Canceled.";
                myDoneBtn.Text = "OK";
                onDoneBtn( this, new EventArgs() );
            }
            else if( e.Result != null )
            {
                myStatus.Text = "Error";
                addMessage( e.Result as string );
                myDoneBtn.Text = "Done";
            }
            else
            {
                // Missing or unreadable notes are not fatal; any failure here only prints a notice
                // and the update continues.
                try
                {
                    StreamReader reader = new StreamReader( File.Open( "tmp_update.txt", FileMode.Open ) );
                    addMessage( reader.ReadToEnd() );
                    reader.Close();
                    File.Delete( "tmp_update.txt" );
                }
                catch( Exception )
                {
                    myTextBox.AppendText( "No information about the update available." );
                }
                myProgressBar.Percent = 3;
                myStatus.Text = "Checking for new files...";
                myWorker = new FTPWorker();
                myWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler( xmlFileRead );
                // Requests FileList2.xml, the name upload mode writes, and stores it locally as
                // FileList.xml.
                myWorker.downloadFile( new FTPWorker.FileData( "FileList2.xml", 
                                                               "FileList.xml",
                                                               0,
                                                               DateTime.Now ) );
            }
        }

        private void xmlFileRead( object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                myStatus.Text = "Canceled.";
                myDoneBtn.Text = "OK";
                onDoneBtn(this, new EventArgs());
                return;
            }
            else if( e.Result != null )
            {
                myStatus.Text = "Error";
                addMessage( e.Result as string );
                myDoneBtn.Text = "Done";
            }
            else
            {
                myWorker = new FTPWorker();
                myWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler( fileListReady );
                // The resulting file list is read back from the finished worker in fileListReady.
                myWorker.buildFileList();
            }
        }

        private void fileListReady( object sender, RunWorkerCompletedEventArgs e )
        {
            if (e.Cancelled)
            {
                myStatus.Text = "Canceled.";
                myDoneBtn.Text = "OK";
                onDoneBtn(this, new EventArgs());
                return;
            }
            else if (e.Result != null)
            {
                myStatus.Text = "Error";
                addMessage( e.Result as string );
                myDoneBtn.Text = "Done";
            }
            else
            {
                myProgressBar.Percent = 20;
                myStatus.Text = "Downloading new Files...";
                // The list comes from the finished worker (sender) and is handed to a fresh
                // worker, since each stage uses a new instance.
                List<FTPWorker.FileData> files = (sender as FTPWorker).Files;
                myWorker = new FTPWorker();
                myWorker.Files = files;
                // Only the download stage reports progress.
                myWorker.ProgressChanged += new ProgressChangedEventHandler( ftpProgressChanged );
                myWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler( filesDownloaded );
                myWorker.downloadAllFiles();
            }
        }

        private void filesDownloaded( object sender, RunWorkerCompletedEventArgs e )
        {
            if (e.Cancelled)
            {
                myStatus.Text = "Canceled.";
                myDoneBtn.Text = "OK";
                onDoneBtn(this, new EventArgs());
            }
            else if( e.Result != null )
            {
                myStatus.Text = "Error";
                addMessage( e.Result as string );
                myDoneBtn.Text = "Done";
            }
            else
            {
                myStatus.Text = "Installing update...";
                myProgressBar.Percent = 100;

                // FileInfo resolves each localName against the current directory, so the directory
                // must be set before the loop.
                Directory.SetCurrentDirectory( Program.ourLocalDir );
                string installDir = Directory.GetCurrentDirectory();
                foreach( FTPWorker.FileData fd in myWorker.Files )
                {
                    FileInfo fi = new FileInfo( fd.localName );
                    // For example, with installDir "C:\App", a localName of "..\x.dll" resolves to
                    // "C:\x.dll" and is skipped.
                    if( !isInsideDirectory( installDir, fi.FullName ) )
                    {
                        // entries that resolve outside the local directory are not installed
                        continue;
                    }
                    try
                    {
                        // the old file goes only when its new copy is there to take its place
                        if( File.Exists( "update_temp/" + fd.localName ) )
                        {
                            fi.Delete();
                        }
                    }
                    catch( Exception )
                    {
                        // doesn't exist, or can't get deleted
                    }
                    // Creates any missing parent folders for nested entries before the move.
                    fi.Directory.Create();
                    try
                    {
                        // If the old file could not be deleted, the move fails. Installation then
                        // stops with an error, and files moved earlier stay in place.
                        File.Move( "update_temp/" + fd.localName, fi.FullName );
                    }
                    catch( Exception ex )
                    {
                        myStatus.Text = "Error";
                        addMessage( "Failed to install file: " + fd.localName + "\nError:" + ex.Message );
                        myDoneBtn.Text = "Done";
                        return;
                    }
                }
                myStatus.Text = "Update installed!";
                myDoneBtn.Text = "OK";
            }
        }

        private static bool isInsideDirectory( string baseDir, string fullPath )
        {
            // The root gets exactly one trailing separator, so "C:\App" does not accept a sibling
            // such as "C:\AppData\x". Comparison ignores case.
            string root = Path.GetFullPath( baseDir ).TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar ) + Path.DirectorySeparatorChar;
            return Path.GetFullPath( fullPath ).StartsWith( root, StringComparison.OrdinalIgnoreCase );
        }

        private void ftpProgressChanged( object sender, ProgressChangedEventArgs e )
        {
            if( e.ProgressPercentage != oldPercent )
            {
                oldPercent = e.ProgressPercentage;
                // Maps download progress 0–100 onto the bar's remaining 20–100 range, e.g. 50
                // gives 20 + 80*50/100 = 60.
                myProgressBar.Percent = 20 + 80 * e.ProgressPercentage / 100;
                myStatus.Text = "Downloading new Files (" + e.UserState + ")";
            }
        }

        private void onDoneBtn( object sender, EventArgs e )
        {
            // The button text decides the action: "OK" may launch the local program, "Done" just
            // closes, and anything else cancels.
            if( myDoneBtn.Text == "OK" )
            {
                // start local executable, if one is specified
                if( Program.ourConfigData.LocalExec != null )
                {
                    // The current directory is set to the local directory before launching; the
                    // executable path is joined with a backslash.
                    Directory.SetCurrentDirectory( Program.ourLocalDir );
                    System.Diagnostics.Process.Start( Program.ourLocalDir + "\\" + Program.ourConfigData.LocalExec );
                }
                Close();
            }
            else if( myDoneBtn.Text == "Done" )
            {
                Close();
            }
            else
            {
                // should be cancel
                myWorker.CancelAsync();
            }
        }

        // create XML file of local directory (excluded files are left out of the list)
        private void buildLocalXML( XmlDocument doc, XmlElement parent, string dirName )
        {
            // dirName is relative to the current directory and ends with "/" below the root.
            DirectoryInfo di = new DirectoryInfo( Directory.GetCurrentDirectory() + "/" + dirName );
            foreach( FileInfo fi in di.GetFiles() )
            {
                // Root files are matched by bare name and deeper files by their relative path,
                // e.g. "sub/a.txt". Directories themselves are always listed.
                if( (dirName.Length == 0 || !Program.ourConfigData.ExcludeFiles.Contains( dirName + fi.Name )) &&
                    (dirName.Length != 0 || !Program.ourConfigData.ExcludeFiles.Contains( fi.Name )) )
                {
                    parent.AppendChild( addFileElement( doc, fi ) );
                }
            }
            foreach( DirectoryInfo subDI in di.GetDirectories() )
            {
                XmlElement subEl = addDirElement( doc, subDI );
                parent.AppendChild( subEl );
                // Recursing with the extended prefix makes the XML nesting mirror the directory
                // tree.
                buildLocalXML( doc, subEl, dirName + subDI.Name + "/" );
            }
        }

        private XmlElement addFileElement( XmlDocument xmlDoc, FileInfo file )
        {
            XmlElement fileElement = xmlDoc.CreateElement( "File" );
            // Name as text, size in bytes, and last write time as local-time ticks.
            fileElement.InnerText = file.Name;
            XmlAttribute fileSizeAttr = xmlDoc.CreateAttribute( "Size" );
            fileSizeAttr.Value = file.Length.ToString();
            XmlAttribute fileDateAttr = xmlDoc.CreateAttribute( "Date" );
            fileDateAttr.Value = file.LastWriteTime.Ticks.ToString();
            fileElement.Attributes.Append( fileSizeAttr );
            fileElement.Attributes.Append( fileDateAttr );
            return fileElement;
        }

        private XmlElement addDirElement( XmlDocument xmlDoc, DirectoryInfo dir )
        {
            XmlElement dirElement = xmlDoc.CreateElement( "Directory" );
            dirElement.InnerText = dir.Name;
            XmlAttribute dirDateAttr = xmlDoc.CreateAttribute( "Date" );
            // Directories carry only a date, in ticks like files.
            dirDateAttr.Value = dir.LastWriteTime.Ticks.ToString();
            dirElement.Attributes.Append( dirDateAttr );
            return dirElement;
        }

        #region Component Designer generated code

        private System.ComponentModel.IContainer components;

        protected override void Dispose( bool disposing )
        {
            if( disposing && ( components != null ) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        private Panel panel1;
        private TextBox myTextBox;
        private Button myDoneBtn;

        /// <summary>
        /// The button starts as "Cancel", which onDoneBtn treats as a cancel request for the
        /// running worker.
        /// </summary>
        private void InitializeComponent()
        {
            this.panel1 = new System.Windows.Forms.Panel();
            this.myTextBox = new System.Windows.Forms.TextBox();
            this.myDoneBtn = new System.Windows.Forms.Button();
            this.myProgressBar = new global::BackupManager.ProgressBar();
            this.myStatus = new System.Windows.Forms.Label();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.panel1.Controls.Add(this.myTextBox);
            this.panel1.Location = new System.Drawing.Point(0, 1);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(450, 366);
            this.panel1.TabIndex = 0;
            // 
            // myTextBox
            // 
            this.myTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.myTextBox.BackColor = System.Drawing.SystemColors.Window;
            this.myTextBox.Location = new System.Drawing.Point(0, 0);
            this.myTextBox.Multiline = true;
            this.myTextBox.Name = "myTextBox";
            this.myTextBox.ReadOnly = true;
            this.myTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.myTextBox.Size = new System.Drawing.Size(450, 366);
            this.myTextBox.TabIndex = 0;
            // 
            // myDoneBtn
            // 
            this.myDoneBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom)));
            this.myDoneBtn.Location = new System.Drawing.Point(173, 450);
            this.myDoneBtn.Name = "myDoneBtn";
            this.myDoneBtn.Size = new System.Drawing.Size(75, 23);
            this.myDoneBtn.TabIndex = 1;
            this.myDoneBtn.Text = "Cancel";
            this.myDoneBtn.UseVisualStyleBackColor = true;
            this.myDoneBtn.Click += new System.EventHandler(this.onDoneBtn);
            // 
            // myProgressBar
            // 
            this.myProgressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.myProgressBar.BackColor = System.Drawing.Color.White;
            this.myProgressBar.Location = new System.Drawing.Point(12, 400);
            this.myProgressBar.Name = "myProgressBar";
            this.myProgressBar.Percent = 0;
            this.myProgressBar.Size = new System.Drawing.Size(424, 28);
            this.myProgressBar.TabIndex = 2;
            // 
            // myStatus
            // 
            this.myStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.myStatus.AutoSize = true;
            this.myStatus.Location = new System.Drawing.Point(12, 384);
            this.myStatus.Name = "myStatus";
            this.myStatus.Size = new System.Drawing.Size(35, 13);
            this.myStatus.TabIndex = 3;
            this.myStatus.Text = "label1";
            // 
            // TopLevel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(448, 485);
            this.Controls.Add(this.myStatus);
            this.Controls.Add(this.myProgressBar);
            this.Controls.Add(this.myDoneBtn);
            this.Controls.Add(this.panel1);
            this.Name = "TopLevel";
            this.Text = "Updater";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private global::BackupManager.ProgressBar myProgressBar;
        private Label myStatus;
    }
    
}
