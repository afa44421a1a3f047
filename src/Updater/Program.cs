/*
 * Reads the command line, loads the config file into shared static state, then starts the TopLevel
 * form in upload or download mode. With one argument, the current directory is the local directory
 * and the argument is the config file. With two or more, the first is the local directory and the
 * second is the config file. Download mode first switches the working directory to update_temp
 * under the local directory.
 */
using System;
using System.Windows.Forms;

namespace Updater
{
    /// <summary>
    /// This GUI program is designed to update a directory of files on your computer
    /// from the files on an FTP site.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// FTPWorker reads the site, credentials, site directory and exclude list from here, so
        /// initData must succeed before any form starts.
        /// </summary>
        static public ConfigData ourConfigData=new ConfigData();
        static public string ourLocalDir;
        static public string ourConfigFile;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            bool upload = false;
            if (args.Length == 1)
            {
                ourLocalDir = System.IO.Directory.GetCurrentDirectory();
                ourConfigFile = args[0];
            }
            else if (args.Length >=2)
            {
                // The path is made absolute so it stays correct after the current directory
                // changes later.
                ourLocalDir = System.IO.Path.GetFullPath(args[0]);
                ourConfigFile = args[1];
            }
            else
            {
                MessageBox.Show("Not enough arguments: localDirectoryToUpdate ConfigFileName", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Upload mode needs exactly three arguments, so a fourth argument keeps download mode.
            if (args.Length == 3 && args[2] == "upload")
            {
                upload = true;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (upload)
            {
                if (!ourConfigData.initData(ourConfigFile))
                {
                    return;
                }
                System.IO.Directory.SetCurrentDirectory(ourLocalDir);
                Application.Run(new TopLevel(true));
            }
            else
            {
                if (!ourConfigData.initData(ourConfigFile))
                {
                    return;
                }
                try
                {
                    // FTPWorker builds relative paths such as curDir, so they resolve under
                    // update_temp.
                    System.IO.Directory.CreateDirectory(ourLocalDir + "/update_temp");
                    System.IO.Directory.SetCurrentDirectory(ourLocalDir + "/update_temp");
                }
                catch (Exception)
                {
                    MessageBox.Show("Don't have permissions to create files on this computer", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                Application.Run(new TopLevel(false));
            }
        }
    }
}
