/*
 * Runs a .NET Remoting TCP endpoint through which a client on the same machine lists the installed
 * form applications, queues print jobs, reads and changes registry, proxy and default-printer
 * settings, and triggers application download or a config reload. ConfigManager must be set before
 * StartUp, because its setter builds the Spring XML context that most handlers take objects from,
 * and StartListen reads the same common config file. StartListen registers a channel, publishes
 * one cTransfer instance and attaches a handler here to each of its events, so remote calls arrive
 * as event callbacks. Settings changes are written to the common config XML and to the live
 * objects in the context, and credentials are moved into the Windows credential store under two
 * fixed targets. Print requests become XML job files placed in the watched inbox folder of the
 * requested application.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using Remote;
using log4net;
using System.Collections;
using System.Runtime.Remoting.Channels.Tcp;
using System.Xml;
using Spring.Context.Support;
using CredentialManagement;
using System.Configuration;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using Spring.Objects.Factory;
using System.IO;

namespace Lantaria.Pod.PreProcessor
{
    partial class RemoteListener
    {
        /// <summary>
        /// The published remoting object whose events drive every handler below; it is non-null
        /// only between a successful publish and StopListen.
        /// </summary>
        private cTransfer mi_Transfer;
        private ObjRef mi_Service;
        private TcpServerChannel mi_Channel;
        /// <summary>
        /// Default port; ListeningPort can override it, but a new value takes effect only at the
        /// next StartListen.
        /// </summary>
        private int listeningPort = 4711;

        /// <summary>
        /// Supplies the common config file path and the loaded configurations; handlers dereference
        /// it without a null check, so it must be assigned before StartUp.
        /// </summary>
        private ProcessingConfigManager cfgManager;

        private log4net.ILog logger;
        /// <summary>
        /// Built from the common config file when ConfigManager is assigned; handlers fetch
        /// "registry", "defaultPrinter" and "formInstaller" from it and change those instances
        /// directly, so new settings apply without a restart.
        /// </summary>
        private XmlApplicationContext xmlAppContext;

        /// <summary>
        /// Pins number parsing and formatting to a dot decimal separator, so "8.5" parses as 8.5
        /// and 2.5 prints as "2.5" whatever the machine locale is.
        /// </summary>
        private CultureInfo cultureInfo = new CultureInfo("en-US");

        public ProcessingConfigManager ConfigManager
        {
            set
            {
                cfgManager = value;
                // The context is loaded at once, so the config file must already exist; assigning
                // a new manager builds a new context, and objects taken from the old one are not
                // updated.
                xmlAppContext = new XmlApplicationContext(cfgManager.CommonConfigFile);
            }
        }

        public log4net.ILog Logger
        {
            get { return logger; }
            set { logger = value; }
        }

        public int ListeningPort
        {
            set { listeningPort = value; }
        }

        public bool IsStarted
        {
            // Becomes true as soon as the channel is created, even if a later step of StartListen
            // throws.
            get { return this.mi_Channel != null; }
        }

        public RemoteListener()
            : base()
        {
        }

        /// <summary>
        /// Finalizer releases the channel and the published object when Shutdown was never called.
        /// </summary>
        ~RemoteListener()
        {
            StopListen();
        }

        /// <summary>
        /// Logger is used unguarded here and in StopListen, so it must be set before StartUp.
        /// </summary>
        public void StartUp()
        {
            logger.Info("RemoteListener::StartUp, starting remote listener");
            StartListen();
        }

        public void Shutdown()
        {
            StopListen();
        }

        /// <summary>
        /// Can be called repeatedly: each release step checks for null, and all three fields are
        /// cleared afterwards.
        /// </summary>
        void StopListen()
        {
            logger.Info("RemoteListener::StopListen, stopping listening for remote events");
            if (mi_Service != null)
            {
                RemotingServices.Unmarshal(this.mi_Service);
            }

            // Disconnect stops remote clients from reaching the published instance.
            if (mi_Transfer != null)
                RemotingServices.Disconnect(mi_Transfer);

            // Unregistering frees the port so that a later StartListen can bind it again.
            if (mi_Channel != null)
                ChannelServices.UnregisterChannel(mi_Channel);

            this.mi_Service = null;
            this.mi_Transfer = null;
            this.mi_Channel = null;
        }

        void StartListen()
        {
            // Tearing down first means a second StartUp rebinds rather than registering a second
            // channel on the same port.
            this.StopListen();

            try
            {
                IDictionary props = new Hashtable();
                props["port"] = listeningPort;
                props["authorizedGroup"] = "INTERACTIVE";
                // With rejectRemoteRequests set, the channel accepts connections from the local
                // machine only.
                props["rejectRemoteRequests"] = true;

                // The binary formatter sink serializes the arguments and results of the cTransfer
                // calls.
                BinaryServerFormatterSinkProvider formatter = new BinaryServerFormatterSinkProvider();

                this.mi_Channel = new TcpServerChannel(props, formatter);
                ChannelServices.RegisterChannel(mi_Channel, false);

                mi_Transfer = new Remote.cTransfer();
                // Published as a single instance under the name "PrintProcessorService" on the
                // listening port; clients reach it by that name.
                mi_Service = RemotingServices.Marshal(mi_Transfer, "PrintProcessorService");

                // Each event is bound to one handler; the value a handler returns is what the
                // event raiser receives.
                mi_Transfer.ev_SlaveCall += new cTransfer.del_SlaveCall(OnMasterEvent);
                mi_Transfer.ev_GetAppList += new cTransfer.del_GetAppList(OnGetAppListEvent);
                mi_Transfer.ev_PrintForm += new cTransfer.del_PrintForm(OnPrintFormEvent);
                mi_Transfer.ev_DownloadApps += new cTransfer.del_DownloadApps(OnDownloadAppsEvent);
                mi_Transfer.ev_GetRegistrySettings += new cTransfer.del_GetRegistrySettings(OnGetRegistrySettings);
                mi_Transfer.ev_SetDefaultPrinter += new cTransfer.del_SetDefaultPrinter(OnSetDefaultPrinter);
                mi_Transfer.ev_SetRegistrySettings += new cTransfer.del_SetRegistrySettings(OnSetRegistrySettings);
                mi_Transfer.ev_ReloadConfig += new cTransfer.del_ReloadConfig(OnReloadConfig);
                mi_Transfer.ev_TestConnection += new cTransfer.del_TestConnection(OnTestConnection);
                mi_Transfer.ev_GetDefaultPrinter += new cTransfer.del_GetDefaultPrinter(OnGetDefaultPrinter);

                // On every start, basic-auth and proxy credentials still held as plain config
                // properties are copied into the credential store.
                transferXmlCredentials();

                logger.Info("RemoteListener::StartListen, successfully started listening for remote events on port " + listeningPort);
            }
            catch (Exception e)
            {
                // The error is only logged and not rethrown, so the caller learns of a failure
                // only from the log or IsStarted.
                logger.Error("RemoteListener::StartListen, Error starting listening: " + e.Message);
            }
        }

        private kResponse OnMasterEvent(kAction k_Action)
        {
            // For computer "PC1" and command "ping" the result is "Message from
            // [PC1]:\r\nping\r\n".
            return new kResponse() { s_Result = string.Format("Message from [{0}]:\r\n{1}\r\n", k_Action.s_Computer, k_Action.s_Command) };
        }

        /// <summary>
        /// Builds one FormApp per loaded configuration, in the manager's order.
        /// </summary>
        private kAppList OnGetAppListEvent()
        {
            ArrayList list = new ArrayList();

            foreach (ProcessingConfig config in cfgManager.Configurations)
            {
                FormApp app = new FormApp();
                app.Name = config.Name;
                app.Description = config.Description;
                // Version, Modified and PatternType are cast to string without a presence check,
                // unlike width and height.
                app.Version = (string)config.Properties["version"];
                app.Pages = config.Pages;
                app.Modified = (string)config.Properties["modified"];
                app.PatternType = (string)config.Properties["patterntype"];
                // Width and height default to 0 when absent; a present but non-numeric value
                // throws a FormatException out of the handler.
                app.Width = config.Properties.Contains("formwidth") ? double.Parse((string)config.Properties["formwidth"], cultureInfo) : 0;
                app.Height = config.Properties.Contains("formheight") ? double.Parse((string)config.Properties["formheight"], cultureInfo) : 0;

                list.Add(app);
            }

            kAppList res = new kAppList();
            res.appList = list;
            return res;
        }

        /// <summary>
        /// Gathers the current registry, proxy, printer and log settings into a flat string table
        /// keyed by setting name.
        /// </summary>
        private hashTableResponse OnGetRegistrySettings()
        {
            PatternManagerRegistryImpl reg = (PatternManagerRegistryImpl)xmlAppContext.GetObject("registry");

            hashTableResponse res = new hashTableResponse();
            res.hashTable = new Hashtable();

            // Only the host is returned: a Url that OnSetRegistrySettings built from host h yields
            // h again, so the value round-trips.
            Uri uri = new Uri(reg.Url);

            WindowsPrintAgent printer = (WindowsPrintAgent)xmlAppContext.GetObject("defaultPrinter");
            Credential registryCredential = new Credential();
            registryCredential.Target = "PrintProcessor";
            Credential proxyCredential = new Credential();
            proxyCredential.Target = "PrintProcessorProxy";
            // Load reads whatever is stored under each target; an empty or missing username is
            // reported as "".
            registryCredential.Load();
            proxyCredential.Load();
            res.hashTable.Add("hostname",uri.Host);
            res.hashTable.Add("username",string.IsNullOrWhiteSpace(registryCredential.Username) ? "" : registryCredential.Username.ToString());
            res.hashTable.Add("password",registryCredential.Password.ToString());
            res.hashTable.Add("defaultPrinter",printer.PrinterName);
            res.hashTable.Add("logfile", GetLogFilePath());
            // Sent as the enum name, which OnSetRegistrySettings maps back from the strings
            // "CUSTOM" and "NONE".
            res.hashTable.Add("proxyMode", reg.ProxyMode.ToString());
            res.hashTable.Add("proxyAddress", reg.ProxyAddress);
            res.hashTable.Add("proxyUsername", string.IsNullOrWhiteSpace(proxyCredential.Username)? "" : proxyCredential.Username.ToString());
            res.hashTable.Add("proxyPassword", proxyCredential.Password.ToString());
            res.hashTable.Add("proxyDomain", reg.ProxyDomain);

            return res;
        }

        private sResponse OnGetDefaultPrinter()
        {
            // Reads the live agent, so it reflects OnSetDefaultPrinter without a reload.
            return new sResponse() { s_Result = ((WindowsPrintAgent)xmlAppContext.GetObject("defaultPrinter")).PrinterName };
        }

        private bResponse OnTestConnection(string address)
        {
            // Uses the registry's static Instance rather than the "registry" object fetched from
            // xmlAppContext.
            return new bResponse() { success = PatternManagerRegistryImpl.Instance.TestConnection(address) };
        }

        /// <summary>
        /// Persists first, then applies: the config file keeps the printer across restarts, and the
        /// live agent changes only if the file update succeeded; any exception yields success =
        /// false.
        /// </summary>
        private bResponse OnSetDefaultPrinter(string printer)
        {
            bResponse res = new bResponse();
            try
            {
                string configFile = cfgManager.CommonConfigFile;
                
                XmlDocument doc = new XmlDocument();
                // With no resolver, loading does not fetch external DTDs or entities.
                doc.XmlResolver = null;
                doc.Load(configFile);

                XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                // Spring object files use a default namespace, so XPath needs a bound prefix to
                // match their elements.
                nsmgr.AddNamespace("mh", "http://www.springframework.net");
                // When no such property exists SelectSingleNode returns null, and the SetAttribute
                // below throws and ends in the catch.
                XmlElement printerElement = (XmlElement)doc.SelectSingleNode("/mh:objects/mh:object[@id='defaultPrinter']/mh:property[@name='PrinterName']", nsmgr);
                printerElement.SetAttribute("value", printer);

                doc.Save(configFile);

                WindowsPrintAgent agent = (WindowsPrintAgent)xmlAppContext.GetObject("defaultPrinter");
                agent.PrinterName = printer;
            }
            catch (Exception e)
            {
                logger.Error("Exception when setting default printer: " + e.Message);
                res.success = false;
                return res;
            }

            res.success = true;

            return res;
        }

        /// <summary>
        /// Writes the new settings to the config document, stores both credential pairs, saves the
        /// file, then updates the live registry object; an exception after the credential saves but
        /// before doc.Save leaves the store updated and the file unchanged.
        /// </summary>
        private bResponse OnSetRegistrySettings(string host, string basicAuthUsername, string basicAuthPassword, string proxyAddress, string proxyUsername, string proxyPassword, string proxyDomain, string proxyMode)
        {
            logger.Debug("Setting Registry host to: " + host);
            bResponse res = new bResponse();
            try
            {
                string configFile = cfgManager.CommonConfigFile;
                
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(configFile);

                XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                nsmgr.AddNamespace("mh", "http://www.springframework.net");
                XmlElement registryElement = (XmlElement)doc.SelectSingleNode("/mh:objects/mh:object[@id='registry']", nsmgr);
                XmlElement urlElement = (XmlElement)registryElement.SelectSingleNode("mh:property[@name='Url']", nsmgr);

                String registryUrl = "https://"+host+"/liveforms/registry/rpc.php";
                urlElement.SetAttribute("value", registryUrl);

                // The basic-auth properties are blanked (created if missing) because the
                // credential store now holds them; transferXmlCredentials skips empty values, so
                // the next start does not overwrite the store.
                setNodeProperty(registryElement, "BasicAuthUsername", "", nsmgr);
                setNodeProperty(registryElement, "BasicAuthPassword", "", nsmgr);
                var registryCredential = new Credential();
                registryCredential.Target = "PrintProcessor";
                // Enterprise persistence keeps the credential beyond the current logon session.
                registryCredential.PersistanceType = PersistanceType.Enterprise;
                registryCredential.Username = basicAuthUsername;
                registryCredential.Password = basicAuthPassword;
                registryCredential.Save();

                var proxyCredential = new Credential();
                proxyCredential.Target = "PrintProcessorProxy";
                proxyCredential.PersistanceType = PersistanceType.Enterprise;
                proxyCredential.Username = proxyUsername;
                proxyCredential.Password = proxyPassword;
                proxyCredential.Save();

                setNodeProperty(registryElement, "ProxyMode", proxyMode, nsmgr);
                setNodeProperty(registryElement, "ProxyAddress", proxyAddress, nsmgr);
                setNodeProperty(registryElement, "ProxyDomain", proxyDomain, nsmgr);
                // the registry reads its proxy credentials from here at each start
                setNodeProperty(registryElement, "ProxyUsername", proxyUsername, nsmgr);
                setNodeProperty(registryElement, "ProxyPassword", proxyPassword, nsmgr);

                doc.Save(configFile);

                PatternManagerRegistryImpl reg = (PatternManagerRegistryImpl)xmlAppContext.GetObject("registry");
                reg.Url = registryUrl;
                // Any value other than exactly "CUSTOM" or "NONE", including null or lowercase
                // text, selects DEFAULT, while the file keeps the raw string.
                if (proxyMode == "CUSTOM") 
                    reg.ProxyMode = PatternManagerRegistryImpl.ProxyModeType.CUSTOM;
                else if (proxyMode == "NONE") 
                    reg.ProxyMode = PatternManagerRegistryImpl.ProxyModeType.NONE;
                else 
                    reg.ProxyMode = PatternManagerRegistryImpl.ProxyModeType.DEFAULT;
                
                reg.ProxyAddress = proxyAddress;
                reg.ProxyDomain = proxyDomain;
                reg.ProxyUsername = proxyUsername;
                reg.ProxyPassword = proxyPassword;
            }
            catch (Exception e)
            {
                logger.Error("Exception when setting RegistryHost: " + e.Message);
                res.success = false;
                return res;
            }

            res.success = true;

            return res;
        }

        /// <summary>
        /// Finds the named property child of the object element; if absent, it creates one in the
        /// Spring namespace so later XPath lookups find it, and appends it last.
        /// </summary>
        private void setNodeProperty(XmlElement element, String propertyName, String propertyValue, XmlNamespaceManager mngr) {
            String xpath = "mh:property[@name='" + propertyName+"']";
            XmlElement registryElement = (XmlElement)element.SelectSingleNode(xpath, mngr);
            if (registryElement == null) {
                registryElement = element.OwnerDocument.CreateElement("property", "http://www.springframework.net");
                registryElement.SetAttribute("name", propertyName);
                element.AppendChild(registryElement);
            }
            registryElement.SetAttribute("value", propertyValue);

        }

        /// <summary>
        /// Copies each credential pair from the config into the store only when both its username
        /// and password are non-empty; a pair with one blank value is ignored and the store keeps
        /// its previous entry.
        /// </summary>
        private void transferXmlCredentials() {
            string configFile = cfgManager.CommonConfigFile;
                
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(configFile);

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("mh", "http://www.springframework.net");
            // A config without the registry object makes the next line throw, which surfaces in
            // StartListen's catch after the channel is already registered.
            XmlElement registryElement = (XmlElement)doc.SelectSingleNode("/mh:objects/mh:object[@id='registry']", nsmgr);
            XmlElement usernameElement = (XmlElement)registryElement.SelectSingleNode("mh:property[@name='BasicAuthUsername']", nsmgr);
            XmlElement passwordElement = (XmlElement)registryElement.SelectSingleNode("mh:property[@name='BasicAuthPassword']", nsmgr);

            String bAuthUsername = usernameElement == null ? string.Empty : usernameElement.GetAttribute("value");
            String bAuthPassword = passwordElement == null ? string.Empty : passwordElement.GetAttribute("value");
            if (bAuthUsername != string.Empty && bAuthPassword != string.Empty) {
                var registryCredential = new Credential();
                registryCredential.Target = "PrintProcessor";
                registryCredential.PersistanceType = PersistanceType.Enterprise;
                registryCredential.Username = bAuthUsername;
                registryCredential.Password = bAuthPassword;
                registryCredential.Save();
            }
                
            XmlElement pUsername = (XmlElement)registryElement.SelectSingleNode("mh:property[@name='ProxyUsername']", nsmgr);
            XmlElement pPass = (XmlElement)registryElement.SelectSingleNode("mh:property[@name='ProxyPassword']", nsmgr);
            String proxyUN = pUsername == null ? string.Empty : pUsername.GetAttribute("value");
            String proxyPass = pPass == null ? string.Empty : pPass.GetAttribute("value");
            if (proxyUN != string.Empty && proxyPass != string.Empty) {
                var proxyCredential = new Credential();
                proxyCredential.Target = "PrintProcessorProxy";
                proxyCredential.PersistanceType = PersistanceType.Enterprise;
                proxyCredential.Username = proxyUN;
                proxyCredential.Password = proxyPass;
                proxyCredential.Save();
            }
                    
        }

        /// <summary>
        /// Stops the director, clears its configurations, optionally removes installed
        /// applications, fetches them again, and restarts the director whatever the outcome; the
        /// director comes from the global context, the installer from the local one.
        /// </summary>
        private bResponse OnDownloadAppsEvent(bool deleteApplications)
        {
            ProcessingDirector director = (ProcessingDirector)ContextRegistry.GetContext().GetObject("director");
            director.Shutdown();

            bResponse result = new bResponse();

            try
            {
                director.ConfigManager.Configurations.Clear();
                FormInstaller installer = (FormInstaller)xmlAppContext.GetObject("formInstaller");
                if (deleteApplications)
                    installer.RemoveApplications();
                installer.FetchApplications();

                result.success = true;
            }
            catch (WebException e)
            {
                // A WebException with a response is mapped by HTTP status: 401 gives the
                // authorization message, 404 the not-found message with the requested URI, and any
                // other status or a missing response (for example a connection failure) gives the
                // generic text.
                result.success = false;
                if (e.Response != null)
                {
                    HttpStatusCode status = ((HttpWebResponse)e.Response).StatusCode;
                    if (status == HttpStatusCode.Unauthorized)
                    {
                        result.message = "Authorization against Evmetix Live Forms registry failed. Please check username and password.";
                    }
                    else if (status == HttpStatusCode.NotFound)
                    {
                        result.message = "Could not contact Evmetix Live Forms registry. The requested file was not found: " + e.Response.ResponseUri + ". Please verify the hostname and that your Evmetix Live Forms system is properly installed.";
                    }
                    else
                    {
                        result.message = "Unable to download applications due to error: " + e.Message;
                    }
                }
                else
                {
                    result.message = "Unable to download applications due to error: " + e.Message;
                }
            }
            catch (Exception e)
            {
                result.success = false;
                result.message = e.Message;
            }
            finally
            {
                // Runs after success and after every caught failure, so processing resumes either
                // way.
                ProcessingDirector.Startup(director);
            }

            return result;
        }

        /// <summary>
        /// Reports success unconditionally; an exception from Shutdown or Startup leaves the method
        /// instead of setting success = false.
        /// </summary>
        private bResponse OnReloadConfig()
        {
            ProcessingDirector director = (ProcessingDirector)ContextRegistry.GetContext().GetObject("director");
            director.Shutdown();
            ProcessingDirector.Startup(director);

            bResponse result = new bResponse();
            result.success = true;
            return result;
        }

        /// <summary>
        /// Builds a job document that enables or disables each processor and sets its properties,
        /// then places it in the application's inbox; no result is returned and failures are only
        /// logged.
        /// </summary>
        private void OnPrintFormEvent(PrintJob printJob)
        {
            string filePath = GetFormInbox(printJob.appId);

            // Empty means the application is unknown or its first provider is not a file watcher.
            if (filePath == string.Empty)
            {
                logger.Error("RemoteListener::OnPrintFormEvent, Could not find inbox for app " + printJob.appId + ". Aborting printing.");
                return;
            }
           
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlDeclaration xmldecl;
            
                xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", "yes");
                XmlElement root = doc.CreateElement("root");
            
                // Inserted while the document has no element yet, so the declaration comes first;
                // root is appended only after it has been filled.
                doc.InsertBefore(xmldecl, doc.DocumentElement);

                XmlElement settings = doc.CreateElement("settings", "http://www.velrimex.se/printprocessor");
                XmlElement processors = doc.CreateElement("processors", "http://www.velrimex.se/printprocessor");
                XmlElement psgenpreprocessor = doc.CreateElement("object", "http://www.velrimex.se/printprocessor");
                psgenpreprocessor.SetAttribute("ref", "psGenPreProcessor");

                XmlElement psgenerator = doc.CreateElement("object", "http://www.velrimex.se/printprocessor");
                psgenerator.SetAttribute("ref", "psGenerator");

                XmlElement printer = doc.CreateElement("object", "http://www.velrimex.se/printprocessor");
                printer.SetAttribute("ref", "formPrinter");

                XmlElement ps2pdf = doc.CreateElement("object", "http://www.velrimex.se/printprocessor");
                ps2pdf.SetAttribute("ref", "ps2pdfConverter");

                XmlElement pdfsaver = doc.CreateElement("object", "http://www.velrimex.se/printprocessor");
                pdfsaver.SetAttribute("ref", "pdfSaver");

                XmlElement pssaver = doc.CreateElement("object", "http://www.velrimex.se/printprocessor");
                pssaver.SetAttribute("ref", "psSaver");

                // NumCopies, Duplex, Tumble and SafeColorMode are always emitted as
                // propertymapping elements, while mode-dependent settings use property elements.
                psgenpreprocessor.AppendChild(CreatePropertyMappingElement(doc, "NumCopies", printJob.numCopies.ToString()));

                psgenerator.AppendChild(CreatePropertyMappingElement(doc, "Duplex", printJob.duplex.ToString()));
                psgenerator.AppendChild(CreatePropertyMappingElement(doc, "Tumble", printJob.tumble.ToString()));
                psgenerator.AppendChild(CreatePropertyMappingElement(doc, "SafeColorMode", printJob.safeColorMode.ToString()));

                // File output: the printer is disabled and Cropmarks and Offset are added; with
                // pdf, psSaver is disabled and pdfSaver receives the destination while ps2pdf
                // stays enabled; without pdf, ps2pdf and pdfSaver are disabled and psSaver
                // receives the destination.
                if (printJob.toFile)
                {
                    
                    printer.AppendChild(CreatePropertyElement(doc, "Enabled", "false"));

                    psgenerator.AppendChild(CreatePropertyElement(doc, "Cropmarks", printJob.cropmarks.ToString()));
                    psgenerator.AppendChild(CreatePropertyElement(doc, "Offset", printJob.offset.ToString()));

                    if (printJob.pdf)
                    {
                        
                        pssaver.AppendChild(CreatePropertyElement(doc, "Enabled", "false"));

                        pdfsaver.AppendChild(CreatePropertyMappingElement(doc, "DestinationFile", printJob.destination));
                    }
                    else
                    {
                       
                        ps2pdf.AppendChild(CreatePropertyElement(doc, "Enabled", "false"));
                        pdfsaver.AppendChild(CreatePropertyElement(doc, "Enabled", "false"));

                        pssaver.AppendChild(CreatePropertyMappingElement(doc, "DestinationFile", printJob.destination));
                    }
                }
                else
                {
                   
                    // Printing: both savers and the converter are disabled, and destination is
                    // used as the printer name.
                    pssaver.AppendChild(CreatePropertyElement(doc, "Enabled", "false"));
                    ps2pdf.AppendChild(CreatePropertyElement(doc, "Enabled", "false"));
                    pdfsaver.AppendChild(CreatePropertyElement(doc, "Enabled", "false"));

                    printer.AppendChild(CreatePropertyElement(doc, "PrinterName", printJob.destination));
                }

                psgenerator.AppendChild(CreatePropertyElement(doc, "Rotate", printJob.rotate.ToString()));
                psgenerator.AppendChild(CreatePropertyElement(doc, "PaperPrintCodeSize", printJob.paperPrintCodeSize.ToString(cultureInfo.NumberFormat)));

                // The processors appear in the file in this order: ps2pdf, pdfSaver, psSaver,
                // printer, psGenPreProcessor, psGenerator.
                processors.AppendChild(ps2pdf);
                processors.AppendChild(pdfsaver);
                processors.AppendChild(pssaver);
                processors.AppendChild(printer);
                processors.AppendChild(psgenpreprocessor);
                processors.AppendChild(psgenerator);
                
                settings.AppendChild(processors);

                root.AppendChild(settings);

                // This lookup cannot return null here, because GetFormInbox already returned a
                // non-empty folder for the same id.
                string appDirectory = (string)GetConfigWithId(printJob.appId).Properties["applicationdirectory"];

                if ( appDirectory != null ) 
                {
                    // Add additional data
                    string appConfigPath = appDirectory + Path.DirectorySeparatorChar + "config.xml";
                    // Each prepop widget becomes a child of root named after the widget, holding
                    // its value as text; a widget name that is not a valid XML name throws and is
                    // caught below.
                    if (File.Exists(appConfigPath))
                    {
                        FormConfig formConfig = new FormConfig(appConfigPath);
                        
                        foreach( FormWidget widget in formConfig.PrepopWidgets) {
                            XmlElement widgetElement = doc.CreateElement(widget.Name);
                            widgetElement.AppendChild(doc.CreateTextNode(widget.Value));
                            root.AppendChild(widgetElement);
                        }
                    }
                }

                doc.AppendChild(root);
              
                // save the file in the printer queue
                String filename = filePath + Path.DirectorySeparatorChar + "printjob_"+DateTime.Now.Ticks+".xml";
                // written beside the inbox and moved in whole: the inbox watcher may open a file as soon as it is created
                string part = Path.Combine(Path.GetFullPath(Path.Combine(filePath, "..")), Path.GetFileName(filename) + ".part");
                // Files are named "printjob_" plus the current tick count, so each save gets a
                // name of the form printjob_<ticks>.xml.
                doc.Save(part);
                File.Move(part, filename);
                logger.Debug("RemoteListener::OnPrintFormEvent(), Saved file to '"+filename+"'");
            }
            catch (Exception e)
            {
                // The whole exception is logged, including its stack trace.
                logger.Error("Exception caught while putting xml in inbox " + filePath + ". " + e);
            }
        }

        /// <summary>
        /// Creates a property element in the print-processor namespace carrying name and value
        /// attributes.
        /// </summary>
        private XmlElement CreatePropertyElement(XmlDocument doc, string name, string value)
        {
            XmlElement prop = doc.CreateElement("property", "http://www.velrimex.se/printprocessor");
            prop.SetAttribute("name", name);
            prop.SetAttribute("value", value);

            return prop;
        }

        /// <summary>
        /// Same as CreatePropertyElement, but creates a propertymapping element.
        /// </summary>
        private XmlElement CreatePropertyMappingElement(XmlDocument doc, string name, string value)
        {
            XmlElement prop = doc.CreateElement("propertymapping", "http://www.velrimex.se/printprocessor");
            prop.SetAttribute("name", name);
            prop.SetAttribute("value", value);

            return prop;
        }

        /// <summary>
        /// Returns the WatchedFolder of the configuration's first provider, only when that
        /// provider's type is exactly FsWatcherProcessingJobDataProvider (a subclass does not
        /// match); otherwise it returns an empty string.
        /// </summary>
        private string GetFormInbox(string app)
        {
            ProcessingConfig config = GetConfigWithId(app);

            if (config == null)
            {
                // The message names OnPrintFormEvent because that is the only caller here.
                logger.Error("RemoteListener::OnPrintFormEvent, Unable to find app with id '" + app + "'");
                return string.Empty;
            }

            IProcessingJobDataProvider provider = (IProcessingJobDataProvider)config.Providers[0];
            string inbox = string.Empty;

            if (provider.GetType() == typeof(FsWatcherProcessingJobDataProvider))
            {
                inbox = ((FsWatcherProcessingJobDataProvider)(provider)).WatchedFolder;
            }

            return inbox;
        }

        /// <summary>
        /// Linear search by Name with a case-sensitive ordinal match; the first match wins if names
        /// repeat, and null is returned when nothing matches, including for a null id.
        /// </summary>
        private ProcessingConfig GetConfigWithId(string appName)
        {
            foreach (ProcessingConfig config in cfgManager.Configurations)
            {
                if (config.Name.Equals(appName))
                {
                    return config;
                }
            }

            return null;
        }
    }
}
