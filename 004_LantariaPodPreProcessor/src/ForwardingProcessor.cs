using System;
using System.Collections;
using log4net;
using System.Diagnostics;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// ProcessingElement which enables configurability of components which dont 
	/// support runtime configuration. This is done by converting property names of 
	/// incomming datafiles (which are generated previous to getting the job to processing queue)
	/// into new proprty names which then are passed on via queue to new processing units.
	/// 
	/// Additionaly this processor supports runtime re-configurability also for property based configuration
	/// through xml runtime configuration data files {igcfg element.}
	/// </summary>
	internal class ForwardingProcessor : IProcessor {
        private ILog logger;

        private ArrayList propMapList = new ArrayList();

        private IProcessor processor;
        private string identifier = "unidentified";


        public ILog Logger {
            set { logger = value; }
        }

        public string Id {
            get { return identifier; }
            set { identifier = value; }
        }

        public IProcessor Processor {
           set { processor = value; }
        }


        public String PropertyMapping {
            set {
                String[] list = value.Split('|');
                foreach (String s in list) {
                    String[] keyValue = s.Split(':');
                    DictionaryEntry mapEntry = new DictionaryEntry();
                    mapEntry.Key = keyValue[0]; // original propName
                    mapEntry.Value = keyValue[1]; // newPropName
                    this.propMapList.Add(mapEntry);
                }
            }
        }


        public void Process(ProcessingJob job) {
            String key;
            String newProp;

            // Cleanup the old values

            for(int i=0; i<propMapList.Count; i++) {
                DictionaryEntry mapEntry = (DictionaryEntry) propMapList[i];
                newProp = (string) mapEntry.Value;

                if (job.HasProperty(newProp)) {
                    job.RemoveProperty(newProp);
                }
            }


            for(int i=0; i<propMapList.Count; i++) {
                DictionaryEntry mapEntry = (DictionaryEntry) propMapList[i];

                key = (string) mapEntry.Key;
                newProp = (string) mapEntry.Value;

                string value = job.SubstituteWithProperties(key);

                if (!job.HasProperty(newProp)) {
                    job.SetProperty(newProp, value);
                } else {
                    job.AppendPropertyValue(newProp, value);
                }
            }

            bool enabled = true;
            //  Additional (runtime) property mapping which overrides 
            // any matching key names with the property
            if (job.JobDataFileSettings.ContainsKey(this.identifier)) {
                Hashtable settings = (Hashtable) job.JobDataFileSettings[this.identifier];

                if (settings.ContainsKey("propertymappings")) {
                    foreach (DictionaryEntry e in (Hashtable) settings["propertymappings"]) {

                        String s = (string) e.Key;
                        String sSub = (string) e.Value;

                        string value = job.SubstituteWithProperties(sSub);

                        if (job.HasProperty(s)) {
                            job.RemoveProperty(s);
                        }

                        job.SetProperty(s, value);
                    }
                }


                // Additional properties configurable with the igcfg element in the 
                // runtime configuration file. This is made for components which do
                // not support runtime configuration.


                if (settings.ContainsKey("properties")) {
                    Hashtable props = (Hashtable) settings["properties"];

                    enabled = ((string)props["Enabled"] == "false") ? false : true;

                    foreach (DictionaryEntry e in props) {
                        String propName = (string) e.Key;
                        String propValue = (string) e.Value;

                        if (job.HasProperty(propName)) {
                            job.RemoveProperty(propName);
                        }

                        job.SetProperty(propName, propValue);
                    }
                }
            }


            if (enabled) {
                this.processor.Process(job);
            } else {
                Trace.WriteLine("ForwardingProcessor::Process(), runtime configuration set this processor ("
                                + this.identifier + ") to be disabled. Doing nothing.");
            }
        }
    }
}
