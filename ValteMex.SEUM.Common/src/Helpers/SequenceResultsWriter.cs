/*
 * Writes the results of a sequence playback run as XML. SaveResults creates the file with a
 * SequenceRun root that holds client details and the success and failure counts. It then calls
 * Serialize, which writes a WebSequence element describing the recording. Inside that element's
 * Steps child, SaveSequenceToXml writes a SequenceResult with one StepResult per step and one
 * ActionDetails per action. Each method closes every element it opens, so the calls nest correctly
 * only when made in this order on one open writer.
 */
using System;
using System.Xml;
using ValteMex.SEUM.Common.Actions;
using ValteMex.SEUM.Common.Player;
using ValteMex.SEUM.Common.XMLPersistence;
using ValteMex.SEUM.Common.Models;

namespace ValteMex.SEUM.Common.Helpers{
    public class SequenceResultsWriter{
        /// <summary>
        /// results.Object and its Recording must be non-null. XmlWriter.Create creates the file at
        /// path, replacing any existing file.
        /// </summary>
        public static void SaveResults(string path, Guid clientID, EventArgs<RunResult> results, int successfulPlaybacks, int failedPlaybacks, string email, string version){
            XmlWriterSettings settings = new XmlWriterSettings(){
                                                                    Indent = true
                                                                };
            using (XmlWriter writer = XmlWriter.Create(path, settings))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("SequenceRun");

                // Common parameters:
                writer.WriteAttributeString("version", version);
                // The "D" format gives 32 hex digits in hyphen-separated groups, without braces.
                writer.WriteAttributeString("clientId", clientID.ToString("D"));
                writer.WriteAttributeString("email", email);

                // General results:
                writer.WriteStartElement("GeneralResults");
                writer.WriteAttributeString("successfulPlaybacks",
                                           successfulPlaybacks.ToString());
                writer.WriteAttributeString("failedPlaybacks", failedPlaybacks.ToString());
                writer.WriteEndElement();


                // Sequence detailed results:
                Serialize(writer, new SerializationSettings() { OmitTextInput = true }, results);

                // Closes SequenceRun; WriteEndDocument then closes anything still open before the
                // writer is disposed.
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }

        /// <summary>
        /// Writes sequence results to XmlWriter.
        /// </summary>
        public static void SaveSequenceToXml(XmlWriter writer, EventArgs<RunResult> results){
            writer.WriteStartElement("SequenceResult");
            // The date is the time of writing, not of the run, in round-trip UTC form ending in Z.
            writer.WriteAttributeString("date", XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.RoundtripKind));
            writer.WriteAttributeString("successful", XmlConvert.ToString(results.Object.Successful));
            // XmlConvert writes a TimeSpan as an xs:duration; for example, 1.5 seconds becomes
            // PT1.5S.
            writer.WriteAttributeString("duration", XmlConvert.ToString(results.Object.Duration));
            writer.WriteAttributeString("stopped", XmlConvert.ToString(results.Object.Stopped));
            writer.WriteStartElement("StepResults");
            foreach (StepResult stepResult in results.Object.StepsResults){
                writer.WriteStartElement("StepResult");
                writer.WriteAttributeString("id", XmlConvert.ToString(stepResult.StepId));
                writer.WriteAttributeString("duration", XmlConvert.ToString(stepResult.Duration));
                writer.WriteAttributeString("successful",
                                            XmlConvert.ToString(stepResult.Successful));

                foreach (ActionResult actionResult in stepResult.ActionsResults){
                    writer.WriteStartElement("ActionDetails");
                    // The action's own XML comes first inside ActionDetails, followed by its
                    // Successful flag and any failure text.
                    Action2XML.ToXML(actionResult.Action, true).WriteTo(writer);
                                       
                    writer.WriteElementString("Successful", XmlConvert.ToString(actionResult.Successful));
                    if(actionResult.FailException != null){
                        // When the failure wraps another exception, only the wrapped exception's
                        // text is written and the outer one is dropped.
                        if (actionResult.FailException.InnerException != null) {
                            writer.WriteElementString("FailExeption",
                                                      actionResult.FailException.InnerException.ToString());
                        } else {
                            writer.WriteElementString("FailExeption", actionResult.FailException.ToString());
                        }
                    }

                    writer.WriteEndElement();
                }
                // Closes StepResult after all of the step's ActionDetails elements.
                writer.WriteEndElement();
            }
            // Closes StepResults, then SequenceResult.
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        public static void Serialize(XmlWriter writer, SerializationSettings settings,
                                     EventArgs<RunResult> results){
            Recording recording = results.Object.Recording;
            writer.WriteStartElement("WebSequence");
            writer.WriteAttributeString("ID", XmlConvert.ToString(recording.Guid));
            writer.WriteAttributeString("Name", recording.Name);
            // Formatting with the en-US culture gives the same month-first text with AM/PM on any
            // machine, whatever its own culture is.
            writer.WriteAttributeString("Created", recording.CreationDate.ToString(new System.Globalization.CultureInfo("en-US")));
            writer.WriteAttributeString("LastModified", recording.LastUpdate.ToString(new System.Globalization.CultureInfo("en-US")));            

            writer.WriteStartElement("Steps");
            // The SequenceResult is nested inside Steps, which sits inside WebSequence.
            SaveSequenceToXml(writer, results);
            writer.WriteEndElement();

            writer.WriteEndElement();            
        }


    }
}
