using System;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using System.Windows.Forms;

namespace ModifyValidationXML
{
	///<summary>
	///	This program modifies the Workflow validation xml to support Select validations based on EPC patterns
	///	and adds the event chunk size to the Java settings properties.
	///</summary>
	class ValidationXmlModifier
	{
		[STAThread]
		static void Main(string[] args)
		{
			string strMessageToUser  = "Modification of config xml file(s) failed";
			try
			{
				// Get the installation path and solution number from the command line
				if(args.Length == 0)
				{
					throw new Exception("Invalid number of arguments");
				}
				string sInstallationRootPath =  args[0];
				// The first argument is the install root and the last is the solution number.
				// Index 10 and index 3 are "1" flags that switch each update on.
				string sSolutionNumber = args[args.Length-1];
				ValidationXmlModifier oModifier = new ValidationXmlModifier();
				//if it s solution 216987
				if(sSolutionNumber == "216987")
				{
					// From here on, a failure is reported as a workflow xml failure.
					strMessageToUser = "Modifying of workflow xml file failed for the following reason";
					//If argument to install Select XML Validation Changes bundle is true, 
					//then only modify Workflow validation xml
					if(args[10] == "1")
					{
						oModifier.UpdateWorkflowXml(sInstallationRootPath, sSolutionNumber);
					}
				}
				//update java properties only for 217053
				if(args[3]=="1")
				{
					oModifier.UpdateJavaProperties(sSolutionNumber);
				}
			}
				//Trying to handle all possible Exceptions gracefully
			catch(FileNotFoundException oFileNotFoundException)
			{
				MessageBox.Show(strMessageToUser + "\n" + oFileNotFoundException.Message,"Modifying of Validation Xml file failed \n" + oFileNotFoundException.Message);
			}
			catch(Exception oException)
			{
				MessageBox.Show(strMessageToUser + "\n" + oException.Message,"Modifying of Validation Xml file failed \n" + oException.Message);
			}
		}
		
		/// <summary>
		///		Get Java classes directory path from reg 
		/// </summary>
		private string GetJavaClassDirPathFromRegistry()
		{
			try
			{
				// Retrieve Classes Registry path
				RegistryKey oJavaWebKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\DORVODOR Global\\DORVODOR RFID 2.0\\JAVAWEB\\");
				return oJavaWebKey.GetValue("classesdir").ToString();
			}
			catch(Exception)
			{
				// A missing key or value gives null, and the caller then quietly skips the
				// properties update.
				return null;
			}
		}

		/// <summary>
		///		Update java properties for solution 217053
		/// </summary>
		private void UpdateJavaProperties(string i_sSolutionNumber)
		{
			try
			{
				if(i_sSolutionNumber == "217053")
				{
					string sClassesDirPath = GetJavaClassDirPathFromRegistry();
					if(sClassesDirPath == null)
						return;
					UpdateEventChunkSize(sClassesDirPath);
				}
			}
			catch(Exception)
			{
				throw;
			}
		}

		/// <summary>
		///		Update the event chunk size
		/// </summary>
		private void UpdateEventChunkSize(string i_sClassDirPath)
		{
			try
			{
				string sSettingsFile = i_sClassDirPath + "\\com\\solralio\\rfid\\wms4000\\resources\\WMS4000Settings.properties";
				if(File.Exists(sSettingsFile))
				{
					bool bEventChunkSizePresent = false;
					StreamReader oSettingsFileReader = new StreamReader(sSettingsFile);
					string sSettingsLine = "";
					// ReadLine returns null at end of file, and that ends the loop. The whole file
					// is read even after a match.
					while(sSettingsLine != null)
					{
						sSettingsLine = oSettingsFileReader.ReadLine();
						// Any existing EVENTS_CHUNK_SIZE line, whatever its value, is kept as it
						// is.
						if(sSettingsLine != null && sSettingsLine.Trim().StartsWith("EVENTS_CHUNK_SIZE="))
						{
							bEventChunkSizePresent = true;
						}
					}
					oSettingsFileReader.Close();

					if(!bEventChunkSizePresent)
					{	
						// The file is opened for appending. The blank line first keeps the new key
						// off the last line when that line has no newline.
						StreamWriter oSettingsFileWriter = new StreamWriter(sSettingsFile, true);
						oSettingsFileWriter.WriteLine();
						oSettingsFileWriter.WriteLine("#events downloading size");
						oSettingsFileWriter.WriteLine("EVENTS_CHUNK_SIZE=100");
						oSettingsFileWriter.Flush();
						oSettingsFileWriter.Close();
					}
				}
			}
			catch(Exception)
			{
				throw;
			}
		}
		
		/// <summary>
		///		Update Validation Xml file
		/// </summary>
		private void UpdateWorkflowXml(string i_sInstallationRootPath, string i_sSolutionNumber)
		{
			try
			{
				if(i_sSolutionNumber == "216987")
				{
					//UpdateValidationXml
					UpdateValidationXml(i_sInstallationRootPath);
				}
			}
				//Trying to handle all possible Exceptions gracefully
			catch(FileNotFoundException)
			{
				throw;
			}
			catch(Exception)
			{
				throw;
			}
		}

		/// <summary>
		///		Update Validation Xml file
		/// </summary>
		private void UpdateValidationXml(string i_sInstallationRootPath)
		{
			try
			{
				string sValidationXmlFile = i_sInstallationRootPath + "\\DORVODORWorkFlowComponents\\DORVODOR Validation WorkFlow.emsproj.runtime.xml";
				// Check whether the xml file exists
				if(!File.Exists(sValidationXmlFile))
					throw new FileNotFoundException("The file " + sValidationXmlFile + " doesn't exist");
		
				// Load the xml document
				XmlDocument oValidationXml = new XmlDocument();		
				// A null resolver stops Load from fetching external DTDs or entities that the file
				// refers to.
				oValidationXml.XmlResolver = null;
				oValidationXml.Load(sValidationXmlFile);
				
				if(oValidationXml != null)
				{
					// Get the initialization parameter
					XmlNode nInitialParameter = oValidationXml.SelectSingleNode("//event-manager/event-controls/event-control/init-param[@name='producerConfig']");
					
					if(nInitialParameter != null)
					{
						// Set the filter to advanced type
						XmlDocument oProducerConfigXml = new XmlDocument();
						oProducerConfigXml.XmlResolver = null;
						// The producerConfig element carries its nested XML as text in its second
						// attribute, so this depends on attribute order in the file, not on the
						// attribute's name.
						oProducerConfigXml.LoadXml(nInitialParameter.Attributes[1].Value);
						XmlNode nAggregateFilterType = oProducerConfigXml.SelectSingleNode("//builder-producer-config/aggregate-filter/type");
						// This is always set to Advanced, even when no pattern needs to be added.
						nAggregateFilterType.InnerText = "Advanced";

						// Get the 'EPC' type advanced filters
						XmlNodeList nlAdvancedFilter = oProducerConfigXml.GetElementsByTagName("advanced-filters");
						if(nlAdvancedFilter == null)
							throw new Exception();

						// Create the EPC advanced-filter node
						XmlAttribute oEPCAttr = oProducerConfigXml.CreateAttribute("type");
						oEPCAttr.Value = "EPC";
						
						XmlNode oAdvancedFilterNode = oProducerConfigXml.CreateElement("advanced-filter");
						oAdvancedFilterNode.Attributes.Append(oEPCAttr);

						bool bSGTIN96Patt = true;
						bool bSGTIN64Patt = true;
						bool bSSCC96Patt = true;
						bool bSSCC64Patt = true;
						// With an empty advanced-filters element, all four patterns are added.
						// Otherwise each pattern is added only if no EPC filter has exactly that
						// text, which keeps reruns from adding duplicates.
						if(nlAdvancedFilter[0].HasChildNodes)
						{
							XmlNodeList oEPCFilterPatts = oProducerConfigXml.SelectNodes("//builder-producer-config/aggregate-filter/advanced-filters/advanced-filter[@type='EPC']");
							if(oEPCFilterPatts != null)
							{
								for(int i=0; i < oEPCFilterPatts.Count; i++)
								{
									// Only an exact text match counts as present, so added
									// whitespace or different wildcards will not stop a pattern
									// from being added.
									if(oEPCFilterPatts[i].InnerText == "urn:epc:pat:sgtin-64:*.*.*.*")
										bSGTIN64Patt = false;

									if(oEPCFilterPatts[i].InnerText == "urn:epc:pat:sgtin-96:*.*.*.*")
										bSGTIN96Patt = false;
									
									if(oEPCFilterPatts[i].InnerText == "urn:epc:pat:sscc-64:*.*.*")
										bSSCC64Patt = false;

									if(oEPCFilterPatts[i].InnerText == "urn:epc:pat:sscc-96:*.*.*")
										bSSCC96Patt = false;
								}
							}
						}
						// Append the EPC patterns
						if(bSGTIN64Patt)
						{
							oAdvancedFilterNode.InnerText = "urn:epc:pat:sgtin-64:*.*.*.*";
							nlAdvancedFilter[0].AppendChild(oAdvancedFilterNode);
						}
						if(bSGTIN96Patt)
						{
							// Clone gives an unattached copy that keeps the type="EPC" attribute,
							// so the template can be reused even if it was appended above or never
							// appended.
							XmlNode oSGTIN96FilterNode = oAdvancedFilterNode.Clone();
							oSGTIN96FilterNode.InnerText = "urn:epc:pat:sgtin-96:*.*.*.*";
							nlAdvancedFilter[0].AppendChild(oSGTIN96FilterNode);
						}
						if(bSSCC64Patt)
						{
							XmlNode oSSCC64FilterNode = oAdvancedFilterNode.Clone();
							oSSCC64FilterNode.InnerText = "urn:epc:pat:sscc-64:*.*.*";
							nlAdvancedFilter[0].AppendChild(oSSCC64FilterNode);
						}
						if(bSSCC96Patt)
						{
							XmlNode oSSCC96FilterNode = oAdvancedFilterNode.Clone();
							oSSCC96FilterNode.InnerText = "urn:epc:pat:sscc-96:*.*.*";
							nlAdvancedFilter[0].AppendChild(oSSCC96FilterNode);
						}
						// Update xml
						nInitialParameter.Attributes[1].Value = oProducerConfigXml.InnerXml;
						
						// The file is written only when the producerConfig parameter exists.
						// Otherwise it is left unchanged.
						oValidationXml.Save(sValidationXmlFile);	
					}
				}
			}
				//Trying to handle all possible Exceptions gracefully
			catch(FileNotFoundException)
			{
				throw;
			}
			catch(Exception)
			{
				throw;
			}

		}
	}	
}
