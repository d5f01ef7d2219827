/*
 * Reads each service's small XML settings file from one shared folder, returns its port and
 * timeout values through out parameters, and repairs the file on disk as it goes. Every public
 * method follows the same sequence. It assigns defaults to all out parameters and opens a log
 * under the caller's app name. It then loads and validates the file, adding missing elements or
 * replacing bad values and saving once, or deletes the file when it is not XML or its root is not
 * Settings. Last, it writes a fresh default file whenever none exists. Calls share no state, since
 * each builds its own logger and XmlDocument, and callers need no particular call order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using EventLogger = IxmeZo.Utility.SANConfig.CommonLib.Logger;

namespace IxmeZo.Utility.ServerUtil
{
    /// <summary>
    /// Holds only static methods and caches nothing, so every call re-reads its file from disk and
    /// may rewrite it; a caller that wants current values must call again.
    /// </summary>
    public class ChannelSettings
    {
        /// <summary>
        /// Resolves the storage utility port. A stored Port in 1..MAX_PORT_NUM is returned as is. A
        /// missing Port element is appended with the default, and an unparsable or out-of-range
        /// value is overwritten with the default. In those two cases the caller gets the default
        /// and the file is saved.
        /// </summary>
        public static void GetStorageUtilityChannelSettings(string appName, out int portNum)
        {
            //set to defaults
            portNum = Constants.STORAGE_UTILITY_SERVICE_PORT;

            // The out value was already set to the default above, before any file work, so each
            // logged failure below still leaves the caller a usable port; the logger is created
            // per call for the caller's app name and all problems go to it rather than being
            // thrown.
            EventLogger logger = new EventLogger();
            logger.CreateLog(appName);

            // Joined with a literal backslash, giving the Windows form of the path, for example
            // the common application data folder, then IxmeZo, then StorageUtility.xml.
            string fileNameWithPath = Constants.STR_SETTING_FILES_DIR + "\\" + Constants.STR_STORAGE_UTILITY_FILE;
            // Set whenever the in-memory document changes, so the file is saved once after every
            // element has been checked rather than once per element.
            bool recreateSettings = false;
            if (File.Exists(fileNameWithPath))
            {
                // Only XmlException is caught by this try; other exceptions from Load or Save,
                // such as I/O or permission errors on the file, leave the method and reach the
                // caller.
                try
                {
                    XmlDocument doc = new XmlDocument();
                    // With no resolver, external references such as a DTD named in the file are
                    // not fetched while loading.
                    doc.XmlResolver = null;
                    // Malformed content, including an empty file, makes Load throw XmlException,
                    // which the outer catch handles by deleting the file.
                    doc.Load(fileNameWithPath);

                    XmlNode root = doc.DocumentElement;
                    // The absolute path /Settings matches only when the document element itself is
                    // named Settings; a well-formed file with any other root name yields null and
                    // is treated as invalid.
                    XmlNode xSettings = root.SelectSingleNode("/Settings");

                    if (xSettings == null)
                    {
                        //file doesn't contain valid Settings, delete it
                        try
                        {
                            // Deleting rather than repairing lets the creation step at the end of
                            // this method write a complete default file in the same call; the
                            // returned port is the default either way.
                            File.Delete(fileNameWithPath);
                            logger.Write("The config file '" + fileNameWithPath + "' contained invalid content and was deleted.", EventLogger.EventSeverity.EventWarning);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            // When deletion fails the file still exists, so the creation step
                            // below is skipped and the same invalid file is met again on the next
                            // call.
                            logger.Write("The config file '" + fileNameWithPath + "' contained invalid content and could not be deleted due to invalid permissions. Please remove it manually.");
                        }
                        catch (Exception e)
                        {
                            logger.Write("The config file '" + fileNameWithPath + "' contained invalid content and could not be deleted. Please remove it manually. Error: " + e.Message);
                        }
                    }
                    else
                    {
                        //check port
                        XmlNode xPort = xSettings.SelectSingleNode("Port");
                        // Only the first Port child of Settings is examined; any further Port
                        // elements are left as they are.
                        if (xPort == null)
                        {
                            //not found
                            xPort = doc.CreateElement("Port");
                            // The out value keeps its default on this path; only the document
                            // gains the element.
                            xPort.InnerText = Constants.STORAGE_UTILITY_SERVICE_PORT.ToString();
                            // AppendChild returns the node it added, so xPort now refers to the
                            // element inside the tree.
                            xPort = xSettings.AppendChild(xPort);
                            recreateSettings = true;
                        }
                        else
                        {
                            //validate
                            int port = -1;
                            // A parse failure (empty text, letters, or a number beyond int range)
                            // leaves port at -1, which the range test below rejects, so all such
                            // cases take the same correction path.
                            try
                            {
                                // int.Parse accepts surrounding whitespace and a leading sign, so
                                // text such as " 8080 " is read as 8080.
                                port = int.Parse(xPort.InnerText);
                            }
                            catch (Exception) { }
                            // Example: 8080 is returned unchanged; 0, -5, 70000 or abc all fail
                            // this test, the element is rewritten to 49172, and the caller
                            // receives 49172.
                            if (port >= 1 && port <= Constants.MAX_PORT_NUM)
                            {
                                //valid port
                                portNum = port;
                            }
                            else
                            {
                                logger.Write("The config file '" + fileNameWithPath + "' contained an invalid port value which has been corrected.", EventLogger.EventSeverity.EventWarning);
                                xPort.InnerText = Constants.STORAGE_UTILITY_SERVICE_PORT.ToString();
                                recreateSettings = true;
                            }
                        }

                        // Reached only when Settings existed; saving writes the whole in-memory
                        // tree back, so other elements and their content are kept alongside the
                        // added or corrected ones.
                        if (recreateSettings)
                        {
                            doc.Save(fileNameWithPath);
                            // Logged only after Save returns; if Save throws, the exception leaves
                            // the method before this warning is written.
                            logger.Write("The config file '" + fileNameWithPath + "' contained an invalid format which has been corrected.", EventLogger.EventSeverity.EventWarning);
                        }
                    }
                }
                catch (XmlException)
                {
                    //file doesn't contain valid XML, delete it
                    try
                    {
                        // Once deleted, the file no longer exists, so the creation block below
                        // writes a default file during this same call.
                        File.Delete(fileNameWithPath);
                        logger.Write("The config file '" + fileNameWithPath + "' contained an invalid format which has been corrected.", EventLogger.EventSeverity.EventWarning);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        logger.Write("The config file '" + fileNameWithPath + "' could not be parsed and could not be deleted due to invalid permissions. Please remove it manually.");
                    }
                    catch (Exception e)
                    {
                        logger.Write("The config file '" + fileNameWithPath + "' could not be parsed or deleted. Please remove it manually. Error: " + e.Message);
                    }
                }
            }

            //file does not exist or was invalid so create a new one
            if (!File.Exists(fileNameWithPath))
            {
                // This existence check covers a file that never existed or was just deleted as
                // invalid; a file that could not be deleted still exists and is left untouched.
                try
                {
                    //in case directory does not yet exist
                    if (!Directory.Exists(Constants.STR_SETTING_FILES_DIR))
                    {
                        // CreateDirectory also creates any missing parent folders.
                        Directory.CreateDirectory(Constants.STR_SETTING_FILES_DIR);
                    }

                    // CreateText creates or overwrites the file as UTF-8 text; the XML is written
                    // as plain lines, so these element names must match the ones the loading code
                    // above looks for.
                    using (StreamWriter file = File.CreateText(fileNameWithPath))
                    {
                        file.WriteLine("<Settings>");
                        file.WriteLine("  <Port>" + Constants.STORAGE_UTILITY_SERVICE_PORT + "</Port>");
                        file.WriteLine("</Settings>");
                        // The using block disposes the writer after this Close, and that second
                        // release has no further effect.
                        file.Close();
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // Failure to create is only logged; the caller still gets the default port,
                    // and the next call will try to create the file again.
                    logger.Write("Unable to create configuration file '" + fileNameWithPath + "' due to insufficient privileges.");
                }
                catch (Exception e)
                {
                    logger.Write("Unable to create configuration file '" + fileNameWithPath + "' due to error: " + e.Message);
                }
            }
        }

        /// <param name="appName">Name of the app to use for setting up our own local log if file can't be found</param>
        /// <param name="portNum">Adapter's port number</param>
        /// <param name="timeOut">Transfer Queue's daemon timeout</param>
        public static void GetTransferQueueChannelSettings(string appName, out int portNum, out int timeOut)
        {
            //set to defaults
            portNum = Constants.TRANSFER_QUEUE_SERVICE_PORT;
            // Same sequence as the storage utility method with one more value: Timeout is checked
            // after Port, against 1..TRANSFER_QUEUE_MAX_TIMEOUT, and both checks feed the single
            // save at the end.
            timeOut = Constants.TRANSFER_QUEUE_TIMEOUT;

            EventLogger logger = new EventLogger();
            logger.CreateLog(appName);

            // Reads TransferQueue.xml in the shared settings folder.
            string fileNameWithPath = Constants.STR_SETTING_FILES_DIR + "\\" + Constants.STR_TRANSFER_QUEUE_FILE;
            bool recreateSettings = false;
            if (File.Exists(fileNameWithPath))
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.Load(fileNameWithPath);

                    XmlNode root = doc.DocumentElement;
                    // As in the other methods, a root not named Settings yields null here and
                    // leads to deletion.
                    XmlNode xSettings = root.SelectSingleNode("/Settings");

                    if (xSettings == null)
                    {
                        //file doesn't contain valid Settings, delete it
                        try
                        {
                            File.Delete(fileNameWithPath);
                            logger.Write("The config file '" + fileNameWithPath + "' contained invalid content and was deleted.", EventLogger.EventSeverity.EventWarning);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            logger.Write("The config file '" + fileNameWithPath + "' contained invalid content and could not be deleted due to invalid permissions. Please remove it manually.");
                        }
                        catch (Exception e)
                        {
                            logger.Write("The config file '" + fileNameWithPath + "' contained invalid content and could not be deleted. Please remove it manually. Error: " + e.Message);
                        }
                    }
                    else
                    {
                        //check port
                        XmlNode xPort = xSettings.SelectSingleNode("Port");
                        // A missing Port is appended with TRANSFER_QUEUE_SERVICE_PORT and the
                        // returned port keeps that default.
                        if (xPort == null)
                        {
                            //not found
                            xPort = doc.CreateElement("Port");
                            xPort.InnerText = Constants.TRANSFER_QUEUE_SERVICE_PORT.ToString();
                            xPort = xSettings.AppendChild(xPort);
                            recreateSettings = true;
                        }
                        else
                        {
                            //validate
                            int port = -1;
                            try
                            {
                                port = int.Parse(xPort.InnerText);
                            }
                            catch (Exception) { }
                            // Same range rule as every other port: 1 through MAX_PORT_NUM, with -1
                            // from a failed parse falling outside it.
                            if (port >= 1 && port <= Constants.MAX_PORT_NUM)
                            {
                                //valid port
                                portNum = port;
                            }
                            else
                            {
                                logger.Write("The config file '" + fileNameWithPath + "' contained an invalid port value which has been corrected.", EventLogger.EventSeverity.EventWarning);
                                xPort.InnerText = Constants.TRANSFER_QUEUE_SERVICE_PORT.ToString();
                                recreateSettings = true;
                            }
                        }

                        // Looked up independently of Port, so a file missing both gets both
                        // appended before the one save.
                        XmlNode xTimeout = xSettings.SelectSingleNode("Timeout");
                        if (xTimeout == null)
                        {
                            //not found
                            xTimeout = doc.CreateElement("Timeout");
                            xTimeout.InnerText = Constants.TRANSFER_QUEUE_TIMEOUT.ToString();
                            xTimeout = xSettings.AppendChild(xTimeout);
                            // Any element added here stays in the document and is written by the
                            // single Save below.
                            recreateSettings = true;
                        }
                        else
                        {
                            //validate
                            try
                            {
                                int _timeOut = int.Parse(xTimeout.InnerText);
                                // Example: 120 is accepted and returned; 0 or 2147484 is out of
                                // range and text such as 1m fails to parse, and in each case the
                                // element is reset to 60 while the caller keeps 60.
                                if (_timeOut < 1 || _timeOut > Constants.TRANSFER_QUEUE_MAX_TIMEOUT)
                                {
                                    xTimeout.InnerText = Constants.TRANSFER_QUEUE_TIMEOUT.ToString();
                                    // Unlike the port check, an invalid timeout gets no warning of
                                    // its own; only the general message after the save is logged.
                                    recreateSettings = true;
                                }
                                else
                                {
                                    timeOut = _timeOut;
                                }
                            }
                            catch (Exception)
                            {
                                // Parse failures land here and are handled exactly like an
                                // out-of-range value.
                                xTimeout.InnerText = Constants.TRANSFER_QUEUE_TIMEOUT.ToString();
                                recreateSettings = true;
                            }
                        }

                        if (recreateSettings)
                        {
                            // One save covers every change made to Port and Timeout in this call.
                            doc.Save(fileNameWithPath);
                            logger.Write("The config file '" + fileNameWithPath + "' contained an invalid format which has been corrected.", EventLogger.EventSeverity.EventWarning);
                        }
                    }
                }
                catch (XmlException)
                {
                    //file doesn't contain valid XML, delete it
                    try
                    {
                        // The file is removed so that the creation step below replaces it in this
                        // call.
                        File.Delete(fileNameWithPath);
                        logger.Write("The config file '" + fileNameWithPath + "' contained an invalid format which has been corrected.", EventLogger.EventSeverity.EventWarning);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        logger.Write("The config file '" + fileNameWithPath + "' could not be parsed and could not be deleted due to invalid permissions. Please remove it manually.");
                    }
                    catch (Exception e)
                    {
                        logger.Write("The config file '" + fileNameWithPath + "' could not be parsed or deleted. Please remove it manually. Error: " + e.Message);
                    }
                }
            }

            //file does not exist or was invalid so create a new one
            if (!File.Exists(fileNameWithPath))
            {
                try
                {
                    //in case directory does not yet exist
                    if (!Directory.Exists(Constants.STR_SETTING_FILES_DIR))
                    {
                        Directory.CreateDirectory(Constants.STR_SETTING_FILES_DIR);
                    }

                    using (StreamWriter file = File.CreateText(fileNameWithPath))
                    {
                        file.WriteLine("<Settings>");
                        // New files written here hold Port only; on the next call Timeout is found
                        // missing, appended with the default, and the file is saved a second time.
                        file.WriteLine("  <Port>" + Constants.TRANSFER_QUEUE_SERVICE_PORT + "</Port>");
                        file.WriteLine("</Settings>");
                        file.Close();
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    logger.Write("Unable to create configuration file '" + fileNameWithPath + "' due to insufficient privileges.");
                }
                catch (Exception e)
                {
                    logger.Write("Unable to create configuration file '" + fileNameWithPath + "' due to error: " + e.Message);
                }
            }
        }

        /// <param name="appName">Name of the app to use for setting up our own local log if file can't be found</param>
        /// <param name="portNum">App Service's port number</param>
        /// <param name="timeOut">App Service's client connect timeout in minutes</param>
        public static void GetAppServiceChannelSettings(string appName, out int portNum, out int timeOut)
        {
            //set to defaults
            portNum = Constants.APP_SERVICE_PORT;
            // Same validation as the transfer queue method, using AppService.xml, APP_SERVICE_PORT
            // and APP_SERVICE_TIMEOUT, with APP_SERVICE_MAX_TIMEOUT as the upper bound for
            // Timeout.
            timeOut = Constants.APP_SERVICE_TIMEOUT;

            EventLogger logger = new EventLogger();
            logger.CreateLog(appName);

            // Reads AppService.xml in the shared settings folder.
            string fileNameWithPath = Constants.STR_SETTING_FILES_DIR + "\\" + Constants.STR_APP_SERVICE_FILE;
            bool recreateSettings = false;
            if (File.Exists(fileNameWithPath))
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.Load(fileNameWithPath);

                    XmlNode root = doc.DocumentElement;
                    XmlNode xSettings = root.SelectSingleNode("/Settings");

                    // A root not named Settings is deleted here, and the creation step writes
                    // defaults afterwards.
                    if (xSettings == null)
                    {
                        //file doesn't contain valid Settings, delete it
                        try
                        {
                            File.Delete(fileNameWithPath);
                            logger.Write("The config file '" + fileNameWithPath + "' contained invalid content and was deleted.", EventLogger.EventSeverity.EventWarning);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            logger.Write("The config file '" + fileNameWithPath + "' contained invalid content and could not be deleted due to invalid permissions. Please remove it manually.");
                        }
                        catch (Exception e)
                        {
                            logger.Write("The config file '" + fileNameWithPath + "' contained invalid content and could not be deleted. Please remove it manually. Error: " + e.Message);
                        }
                    }
                    else
                    {
                        //check port
                        XmlNode xPort = xSettings.SelectSingleNode("Port");
                        // A missing Port is appended with APP_SERVICE_PORT.
                        if (xPort == null)
                        {
                            //not found
                            xPort = doc.CreateElement("Port");
                            xPort.InnerText = Constants.APP_SERVICE_PORT.ToString();
                            xPort = xSettings.AppendChild(xPort);
                            recreateSettings = true;
                        }
                        else
                        {
                            //validate
                            int port = -1;
                            try
                            {
                                port = int.Parse(xPort.InnerText);
                            }
                            catch (Exception) { }
                            // Ports outside 1..MAX_PORT_NUM, or text that failed to parse, are
                            // replaced by APP_SERVICE_PORT and logged.
                            if (port >= 1 && port <= Constants.MAX_PORT_NUM)
                            {
                                //valid port
                                portNum = port;
                            }
                            else
                            {
                                logger.Write("The config file '" + fileNameWithPath + "' contained an invalid port value which has been corrected.", EventLogger.EventSeverity.EventWarning);
                                xPort.InnerText = Constants.APP_SERVICE_PORT.ToString();
                                recreateSettings = true;
                            }
                        }

                        // Timeout is handled after Port so both corrections can share the save
                        // below.
                        XmlNode xTimeout = xSettings.SelectSingleNode("Timeout");
                        if (xTimeout == null)
                        {
                            //not found
                            xTimeout = doc.CreateElement("Timeout");
                            xTimeout.InnerText = Constants.APP_SERVICE_TIMEOUT.ToString();
                            xTimeout = xSettings.AppendChild(xTimeout);
                            recreateSettings = true;
                        }
                        else
                        {
                            //validate
                            try
                            {
                                int _timeOut = int.Parse(xTimeout.InnerText);
                                // Example: 30 is returned; 0 or 2147484 resets the element to 60
                                // and the caller keeps 60.
                                if (_timeOut < 1 || _timeOut > Constants.APP_SERVICE_MAX_TIMEOUT)
                                {
                                    xTimeout.InnerText = Constants.APP_SERVICE_TIMEOUT.ToString();
                                    recreateSettings = true;
                                }
                                else
                                {
                                    timeOut = _timeOut;
                                }
                            }
                            catch (Exception)
                            {
                                // Unparsable text is reset to the default without a separate
                                // warning.
                                xTimeout.InnerText = Constants.APP_SERVICE_TIMEOUT.ToString();
                                recreateSettings = true;
                            }
                        }

                        if (recreateSettings)
                        {
                            // Written only when some element was added or corrected during this
                            // call.
                            doc.Save(fileNameWithPath);
                            logger.Write("The config file '" + fileNameWithPath + "' contained an invalid format which has been corrected.", EventLogger.EventSeverity.EventWarning);
                        }
                    }
                }
                catch (XmlException)
                {
                    //file doesn't contain valid XML, delete it
                    try
                    {
                        // The deleted file is recreated with defaults by the block below.
                        File.Delete(fileNameWithPath);
                        logger.Write("The config file '" + fileNameWithPath + "' contained an invalid format which has been corrected.", EventLogger.EventSeverity.EventWarning);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        logger.Write("The config file '" + fileNameWithPath + "' could not be parsed and could not be deleted due to invalid permissions. Please remove it manually.");
                    }
                    catch (Exception e)
                    {
                        logger.Write("The config file '" + fileNameWithPath + "' could not be parsed or deleted. Please remove it manually. Error: " + e.Message);
                    }
                }
            }

            //file does not exist or was invalid so create a new one
            if (!File.Exists(fileNameWithPath))
            {
                // Creation is attempted only when no file exists at this point.
                try
                {
                    //in case directory does not yet exist
                    if (!Directory.Exists(Constants.STR_SETTING_FILES_DIR))
                    {
                        Directory.CreateDirectory(Constants.STR_SETTING_FILES_DIR);
                    }

                    using (StreamWriter file = File.CreateText(fileNameWithPath))
                    {
                        file.WriteLine("<Settings>");
                        file.WriteLine("  <Port>" + Constants.APP_SERVICE_PORT + "</Port>");
                        // Unlike the storage utility and transfer queue files, the default file
                        // here includes Timeout, so a freshly written file passes validation
                        // unchanged on the next read.
                        file.WriteLine("  <Timeout>" + Constants.APP_SERVICE_TIMEOUT + "</Timeout>");
                        file.WriteLine("</Settings>");
                        file.Close();
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    logger.Write("Unable to create configuration file '" + fileNameWithPath + "' due to insufficient privileges.");
                }
                catch (Exception e)
                {
                    logger.Write("Unable to create configuration file '" + fileNameWithPath + "' due to error: " + e.Message);
                }
            }
        }

        //individual SAN server

        /// <param name="appName">Name of the app to use for setting up our own local log if file can't be found</param>
        /// <param name="httpPort">SAN server HTTP Port number</param>
        /// <param name="tcpPort">SAN server TCP Port number</param>
        /// <param name="timeout">Old SAN Server max timeout value in seconds</param>
        public static void GetSANConfigChannelSettings(string appName, out int httpPort, out int tcpPort, out int timeout)
        {
            //set to defaults
            httpPort = Constants.SAN_SERVER_HTTP_PORT;
            // Each of the three out values gets its default before any file work.
            tcpPort = Constants.SAN_SERVER_TCP_PORT;
            timeout = Constants.SAN_SERVER_TIMEOUT;

            EventLogger logger = new EventLogger();
            logger.CreateLog(appName);

            // Reads the file named by STR_K2CONFIG_FILE in the shared settings folder.
            string fileNameWithPath = Constants.STR_SETTING_FILES_DIR + "\\" + Constants.STR_K2CONFIG_FILE;
            bool recreateSettings = false;
            if (File.Exists(fileNameWithPath))
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.Load(fileNameWithPath);

                    XmlNode root = doc.DocumentElement;
                    XmlNode xSettings = root.SelectSingleNode("/Settings");

                    // A root not named Settings is deleted, and the creation step writes all four
                    // default elements.
                    if (xSettings == null)
                    {
                        //file doesn't contain valid Settings, delete it
                        try
                        {
                            File.Delete(fileNameWithPath);
                            logger.Write("The config file '" + fileNameWithPath + "' contained invalid content and was deleted.", EventLogger.EventSeverity.EventWarning);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            logger.Write("The config file '" + fileNameWithPath + "' contained invalid content and could not be deleted due to invalid permissions. Please remove it manually.");
                        }
                        catch (Exception e)
                        {
                            logger.Write("The config file '" + fileNameWithPath + "' contained invalid content and could not be deleted. Please remove it manually. Error: " + e.Message);
                        }
                    }
                    else
                    {
                        //check ports
                        XmlNode xPort = xSettings.SelectSingleNode("Port1");
                        // The HTTP port is stored as Port1 and the TCP port as Port2; each is
                        // checked in turn with the same 1..MAX_PORT_NUM rule and feeds its own out
                        // value.
                        if (xPort == null)
                        {
                            //not found
                            xPort = doc.CreateElement("Port1");
                            xPort.InnerText = Constants.SAN_SERVER_HTTP_PORT.ToString();
                            xPort = xSettings.AppendChild(xPort);
                            recreateSettings = true;
                        }
                        else
                        {
                            //validate
                            int port = -1;
                            try
                            {
                                port = int.Parse(xPort.InnerText);
                            }
                            catch (Exception) { }
                            // A valid Port1 goes to httpPort only; Port2 is validated separately
                            // below.
                            if (port >= 1 && port <= Constants.MAX_PORT_NUM)
                            {
                                //valid port
                                httpPort = port;
                            }
                            else
                            {
                                logger.Write("The config file '" + fileNameWithPath + "' contained an invalid port value which has been corrected.", EventLogger.EventSeverity.EventWarning);
                                xPort.InnerText = Constants.SAN_SERVER_HTTP_PORT.ToString();
                                recreateSettings = true;
                            }
                        }
                        // xPort is reused for the second lookup, because the Port1 node is no
                        // longer needed at this point.
                        xPort = xSettings.SelectSingleNode("Port2");
                        if (xPort == null)
                        {
                            //not found
                            xPort = doc.CreateElement("Port2");
                            xPort.InnerText = Constants.SAN_SERVER_TCP_PORT.ToString();
                            xPort = xSettings.AppendChild(xPort);
                            recreateSettings = true;
                        }
                        else
                        {
                            //validate
                            int port = -1;
                            try
                            {
                                port = int.Parse(xPort.InnerText);
                            }
                            catch (Exception) { }
                            // A valid Port2 goes to tcpPort; an invalid one is rewritten to
                            // SAN_SERVER_TCP_PORT.
                            if (port >= 1 && port <= Constants.MAX_PORT_NUM)
                            {
                                //valid port
                                tcpPort = port;
                            }
                            else
                            {
                                logger.Write("The config file '" + fileNameWithPath + "' contained an invalid port value which has been corrected.", EventLogger.EventSeverity.EventWarning);
                                xPort.InnerText = Constants.SAN_SERVER_TCP_PORT.ToString();
                                recreateSettings = true;
                            }
                        }

                        // Timeout here has three outcomes, not two: below 1 means no
                        // auto-disconnect, above the limit is treated as invalid, and anything in
                        // between is returned as read.
                        XmlNode xTimeout = xSettings.SelectSingleNode("Timeout");
                        if (xTimeout == null)
                        {
                            //not found
                            xTimeout = doc.CreateElement("Timeout");
                            xTimeout.InnerText = Constants.SAN_SERVER_TIMEOUT.ToString();
                            xTimeout = xSettings.AppendChild(xTimeout);
                            recreateSettings = true;
                        }
                        else
                        {
                            //validate
                            try
                            {
                                int _timeOut = int.Parse(xTimeout.InnerText);
                                // Every value below 1 is normalized to -1 in both the out value
                                // and the file.
                                if (_timeOut < 1)
                                {
                                    //no auto-disconnect
                                    timeout = -1;
                                    xTimeout.InnerText = "-1";
                                    // A stored -1 is itself below 1, so it takes this branch on
                                    // every read, sets the flag, and causes a save and a warning
                                    // on each call.
                                    recreateSettings = true;
                                }
                                else if (_timeOut > Constants.SAN_SERVER_MAX_TIMEOUT)
                                {
                                    //too large a timeout
                                    throw new FormatException();
                                }
                                else
                                {
                                    // Example: 30 is returned; 0 or -7 become -1; 181 exceeds
                                    // SAN_SERVER_MAX_TIMEOUT, is thrown into the catch below and
                                    // becomes 60; text abc also ends in that catch.
                                    timeout = _timeOut;
                                }
                            }
                            catch (Exception)
                            {
                                // Both parse failures and the deliberate throw for a too-large
                                // value arrive here; unlike the other timeout checks, this one
                                // logs its own warning before resetting to the default.
                                logger.Write("The config file '" + fileNameWithPath + "' contained an invalid timeout value which has been corrected.", EventLogger.EventSeverity.EventWarning);
                                xTimeout.InnerText = Constants.SAN_SERVER_TIMEOUT.ToString();
                                recreateSettings = true;
                            }
                        }

                        if (recreateSettings)
                        {
                            // Saving keeps any content already under Settings, including
                            // KnownSystems entries, since only the checked elements were changed.
                            doc.Save(fileNameWithPath);
                            logger.Write("The config file '" + fileNameWithPath + "' contained an invalid format which has been corrected.", EventLogger.EventSeverity.EventWarning);
                        }
                    }
                }
                catch (XmlException)
                {
                    //file doesn't contain valid XML, delete it
                    try
                    {
                        // After deletion the block below writes a default file with all four
                        // elements.
                        File.Delete(fileNameWithPath);
                        logger.Write("The config file '" + fileNameWithPath + "' contained an invalid format which has been corrected.", EventLogger.EventSeverity.EventWarning);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        logger.Write("The config file '" + fileNameWithPath + "' could not be parsed and could not be deleted due to invalid permissions. Please remove it manually.");
                    }
                    catch (Exception e)
                    {
                        logger.Write("The config file '" + fileNameWithPath + "' could not be parsed or deleted. Please remove it manually. Error: " + e.Message);
                    }
                }
            }

            //file does not exist or was invalid so create a new one
            if (!File.Exists(fileNameWithPath))
            {
                // Runs only when no file is present, whether it never existed or was just deleted.
                try
                {
                    //in case directory does not yet exist
                    if (!Directory.Exists(Constants.STR_SETTING_FILES_DIR))
                    {
                        Directory.CreateDirectory(Constants.STR_SETTING_FILES_DIR);
                    }

                    using (StreamWriter file = File.CreateText(fileNameWithPath))
                    {
                        file.WriteLine("<Settings>");
                        file.WriteLine("  <Port1>" + Constants.SAN_SERVER_HTTP_PORT + "</Port1>");
                        file.WriteLine("  <Port2>" + Constants.SAN_SERVER_TCP_PORT + "</Port2>");
                        file.WriteLine("  <Timeout>" + Constants.SAN_SERVER_TIMEOUT + "</Timeout>");
                        // New files get an empty KnownSystems element; this method neither reads
                        // nor checks it.
                        file.WriteLine("  <KnownSystems/>");
                        file.WriteLine("</Settings>");
                        file.Close();
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    logger.Write("Unable to create configuration file '" + fileNameWithPath + "' due to insufficient privileges.");
                }
                catch (Exception e)
                {
                    logger.Write("Unable to create configuration file '" + fileNameWithPath + "' due to error: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Same shape as the storage utility method, using the CatchServerMonitor.xml file and
        /// CATCH_SERVER_MONITOR_PORT; only Port is read and only portNum is returned.
        /// </summary>
        public static void GetCatchServerMonitorChannelSettings(string appName, out int portNum)
        {
            //set to defaults
            portNum = Constants.CATCH_SERVER_MONITOR_PORT;

            EventLogger logger = new EventLogger();
            logger.CreateLog(appName);

            // Reads CatchServerMonitor.xml in the shared settings folder.
            string fileNameWithPath = Constants.STR_SETTING_FILES_DIR + "\\" + Constants.STR_CATCH_SERVER_MON_FILE;
            bool recreateSettings = false;
            if (File.Exists(fileNameWithPath))
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.Load(fileNameWithPath);

                    XmlNode root = doc.DocumentElement;
                    // A root not named Settings leads to deletion and then recreation with
                    // defaults.
                    XmlNode xSettings = root.SelectSingleNode("/Settings");

                    if (xSettings == null)
                    {
                        //file doesn't contain valid Settings, delete it
                        try
                        {
                            File.Delete(fileNameWithPath);
                            logger.Write("The config file '" + fileNameWithPath + "' contained invalid content and was deleted.", EventLogger.EventSeverity.EventWarning);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            logger.Write("The config file '" + fileNameWithPath + "' contained invalid content and could not be deleted due to invalid permissions. Please remove it manually.");
                        }
                        catch (Exception e)
                        {
                            logger.Write("The config file '" + fileNameWithPath + "' contained invalid content and could not be deleted. Please remove it manually. Error: " + e.Message);
                        }
                    }
                    else
                    {
                        //check port
                        XmlNode xPort = xSettings.SelectSingleNode("Port");
                        // A missing Port is appended with CATCH_SERVER_MONITOR_PORT and the file
                        // is saved.
                        if (xPort == null)
                        {
                            //not found
                            xPort = doc.CreateElement("Port");
                            xPort.InnerText = Constants.CATCH_SERVER_MONITOR_PORT.ToString();
                            xPort = xSettings.AppendChild(xPort);
                            recreateSettings = true;
                        }
                        else
                        {
                            //validate
                            int port = -1;
                            try
                            {
                                port = int.Parse(xPort.InnerText);
                            }
                            catch (Exception) { }
                            // Ports outside 1..MAX_PORT_NUM, or text that failed to parse, are
                            // replaced by CATCH_SERVER_MONITOR_PORT.
                            if (port >= 1 && port <= Constants.MAX_PORT_NUM)
                            {
                                //valid port
                                portNum = port;
                            }
                            else
                            {
                                logger.Write("The config file '" + fileNameWithPath + "' contained an invalid port value which has been corrected.", EventLogger.EventSeverity.EventWarning);
                                xPort.InnerText = Constants.CATCH_SERVER_MONITOR_PORT.ToString();
                                recreateSettings = true;
                            }
                        }

                        if (recreateSettings)
                        {
                            // Written only when Port was added or corrected.
                            doc.Save(fileNameWithPath);
                            logger.Write("The config file '" + fileNameWithPath + "' contained an invalid format which has been corrected.", EventLogger.EventSeverity.EventWarning);
                        }
                    }
                }
                catch (XmlException)
                {
                    //file doesn't contain valid XML, delete it
                    try
                    {
                        // The file is removed so that the creation step below replaces it in this
                        // call.
                        File.Delete(fileNameWithPath);
                        logger.Write("The config file '" + fileNameWithPath + "' contained an invalid format which has been corrected.", EventLogger.EventSeverity.EventWarning);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        logger.Write("The config file '" + fileNameWithPath + "' could not be parsed and could not be deleted due to invalid permissions. Please remove it manually.");
                    }
                    catch (Exception e)
                    {
                        logger.Write("The config file '" + fileNameWithPath + "' could not be parsed or deleted. Please remove it manually. Error: " + e.Message);
                    }
                }
            }

            //file does not exist or was invalid so create a new one
            if (!File.Exists(fileNameWithPath))
            {
                // Creates the folder if needed and writes a default file holding Port only.
                try
                {
                    //in case directory does not yet exist
                    if (!Directory.Exists(Constants.STR_SETTING_FILES_DIR))
                    {
                        Directory.CreateDirectory(Constants.STR_SETTING_FILES_DIR);
                    }

                    using (StreamWriter file = File.CreateText(fileNameWithPath))
                    {
                        file.WriteLine("<Settings>");
                        file.WriteLine("  <Port>" + Constants.CATCH_SERVER_MONITOR_PORT + "</Port>");
                        file.WriteLine("</Settings>");
                        file.Close();
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    logger.Write("Unable to create configuration file '" + fileNameWithPath + "' due to insufficient privileges.");
                }
                catch (Exception e)
                {
                    // Creation failures are only logged, and the caller keeps the default port.
                    logger.Write("Unable to create configuration file '" + fileNameWithPath + "' due to error: " + e.Message);
                }
            }
        }
    }
}
