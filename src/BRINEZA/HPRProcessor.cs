/*
 * Computes biomass, energy and stem estimates for every harvested stem in an HPR production
 * report, using a separate BRINEZA settings document, and writes the results back into the report.
 * The public entry points load or parse both documents under one lock and validate them against
 * embedded XSD sets, where the report's version attribute picks the set. They then run Process and
 * save the report to a file or a string. Process builds one ObjectDefinitionClass per
 * ObjectDefinition in each Machine and hands every Stem to it. It then picks a settings item,
 * learns per-DBH-class stem values, joins split stems, sets site indexes and writes a
 * BRINEZAResults element into each stem's Extension. The two documents, their validity flags and
 * the message text are shared instance state, so assigning a document through a property forces
 * validation again on the next Process call.
 */
using BioMassFunctions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Runtime.InteropServices;
using System.Threading;
using System.Runtime.Serialization;
using System.Drawing;

namespace BRINEZA
{
    /// <summary>
    /// Exposes the class to COM only through IHPRProcessor, with no automatically generated class
    /// interface.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class HPRProcessor : IHPRProcessor
    {
        /// <summary>
        /// Parsed settings document. Process validates it and then passes it to FindSettingsItem
        /// once for every object definition of every Machine.
        /// </summary>
        private XDocument XHPRCMSDoc;
        /// <summary>
        /// Parsed HPR report. Process edits this tree in place, so after a successful run it holds
        /// the report with the BRINEZAResults elements added.
        /// </summary>
        private XDocument XHPRDoc;

        public XDocument BRINEZASettingsDocument
        {
            get { return XHPRCMSDoc; }
            // Assigning a document clears its validity flag, so the next Process call runs the
            // root, element and schema checks before the document is used.
            set { XHPRCMSDoc = value; XHPRCMSDocIsValid = false; }
        }
        public XDocument HPRMessage
        {
            get { return XHPRDoc; }
            // Clearing the flag here makes Process call CheckHPRDocument again, which also honours
            // DisableHPRValidation at that time.
            set { XHPRDoc = value; XHPRDocIsValid = false; }
        }
        public String BRINEZASettingsDocumentString
        {
            get
            { 
                // The text is produced on each read from the current tree. With no document loaded
                // the result is an empty string rather than null.
                if (XHPRCMSDoc != null)
                {
                    // A plain StringWriter reports UTF-16, which XDocument.Save would copy into
                    // the XML declaration. This writer reports UTF-8 without a byte-order mark, so
                    // the declaration reads utf-8.
                    using (var stringWriter = new StringWriterWithEncoding())
                    {
                        XHPRCMSDoc.Save(stringWriter);
                        return stringWriter.ToString();
                    }
                }
                else
                    return "";
            }
        }
        public String HPRMessageString
        {
            get
            {
                if (XHPRDoc != null)
                {
                    // Same serialization as the settings string. Because Process edits XHPRDoc in
                    // place, reading this after a run returns the report with results.
                    using (var stringWriter = new StringWriterWithEncoding())
                    {
                        XHPRDoc.Save(stringWriter);
                        return stringWriter.ToString();
                    }
                }
                else
                    return "";
            }
        }
        /// <summary>
        /// Holds the messages of the most recent call. Each entry point clears it, and Process
        /// clears it again at its start, so it never carries text from an earlier run.
        /// </summary>
        public String LastProcessMessage
        {
            get { return processmessage; }
        }
        /// <summary>
        /// When true, CheckHPRDocument accepts any loaded report without checking its root, its
        /// Machine elements or its schema. ParseAndValidateHPR ignores this setting for its own
        /// check.
        /// </summary>
        public bool DisableHPRValidation { get; set; }

        /// <summary>
        /// Raised at fixed percentages of Process: 10, 40, 45, 50, 60, 80 (twice), 90 and 100,
        /// always with IDnum as the task id and 100 as the maximum.
        /// </summary>
        public event ProgressEvent onProgressEvent;
        /// <summary>
        /// Raised only by ProcessTask, once for each task it handles. The first argument of
        /// ProcessTaskEventArgs is true when the task failed.
        /// </summary>
        public event OnProcessTaskDoneEvent onProcessTaskDoneEvent;

        /// <summary>
        /// Serializes the public entry points on one instance. Process takes no lock of its own;
        /// the other entry points call it while they hold this one.
        /// </summary>
        private object lockThis = new object();
        /// <summary>
        /// True once ValidateSettings has passed for the current settings document. Process skips
        /// the settings checks while it is true.
        /// </summary>
        private bool XHPRCMSDocIsValid = false;
        /// <summary>
        /// True once the current report passed CheckHPRDocument, either through the schema check or
        /// because validation was disabled.
        /// </summary>
        private bool XHPRDocIsValid = false;
        /// <summary>
        /// Inclusive StemNumber range used when stems are handed to their definitions. A zero bound
        /// means that side is unbounded, and both zero means every stem is taken.
        /// </summary>
        private long stemnumberstart = 0;    //För process per stam
        private long stemnumberstop = 0;    //För process per stam
        /// <summary>
        /// Text reported by LastProcessMessage before any call has run.
        /// </summary>
        private string processmessage = "No processing performed.";
        /// <summary>
        /// Task id sent with every progress event. ProcessTask copies it from TaskInfo; otherwise
        /// it stays 0.
        /// </summary>
        private int IDnum = 0;

        public HPRProcessor()
        {
            // Sets "." as the decimal separator for the constructing thread, so that double.Parse
            // reads values such as "63.5" from the XML.
            SetCultureInfoNumberFormat();
            // Reads all embedded schemas once, so every later validation on this instance reuses
            // the same schema sets.
            SetupValidationSchemas();
            DisableHPRValidation = false;
        }

        /// <summary>
        /// Hidden from COM. It parses a report and validates it at once, so a following Process
        /// call can skip validation.
        /// </summary>
        [ComVisible(false)]
        public void ParseAndValidateHPR(string HPRDocument)
        {
            lock (lockThis)
            {
                // Earlier messages are dropped, so LastProcessMessage describes only this parse
                // and check.
                processmessage = "";
                XHPRDocIsValid = false;

                // The old report is dropped before parsing, so a parse failure leaves no report
                // loaded rather than the previous one.
                XHPRDoc = null;

                try
                {
                    XHPRDoc = XDocument.Parse(HPRDocument);
                }
                catch (XmlException ex)
                {
                    // The parser message is kept in processmessage and is also rethrown, with the
                    // parser exception attached as the inner exception.
                    processmessage += "Error parsing HPR message " + Environment.NewLine + ex.Message + Environment.NewLine;
                    throw new XmlException("Error parsing HPR message " + Environment.NewLine + ex.Message, ex);
                }

                // Validation is forced on for this check whatever the caller set. The caller's
                // value is put back on both outcomes below.
                bool tempdisable = DisableHPRValidation;
                DisableHPRValidation = false;
                // A zero result leaves XHPRDocIsValid true, so a later Process call does not
                // validate this report again.
                if (CheckHPRDocument() == 0)
                {
                    DisableHPRValidation = tempdisable;
                }
                else
                {
                    DisableHPRValidation = tempdisable;
                    // The reasons for the failure were already appended to processmessage by
                    // CheckHPRDocument.
                    throw new XmlException("HPR message could not be validated.");
                }
            }
        }

        /// <summary>
        /// Hidden from COM. It parses and validates the settings document, leaving it marked valid
        /// for Process.
        /// </summary>
        [ComVisible(false)]
        public void ParseAndValidateHPRCMS(string HPRCMSDocument)
        {
            lock (lockThis)
            {
                processmessage = "";
                XHPRCMSDocIsValid = false;

                // Cleared first, so a failed parse leaves no settings document loaded.
                XHPRCMSDoc = null;

                try
                {
                    XHPRCMSDoc = XDocument.Parse(HPRCMSDocument);
                }
                catch (XmlException ex)
                {
                    processmessage += "Error parsing BRINEZA settings document " + Environment.NewLine + ex.Message + Environment.NewLine;
                    throw new XmlException("Error parsing BRINEZA settings document " + Environment.NewLine + ex.Message, ex);
                }

                // CheckHPRCMSDocument returns 0 only after ValidateSettings has set
                // XHPRCMSDocIsValid to true.
                if (CheckHPRCMSDocument() == 0)
                {
                }
                else
                {
                    throw new XmlException("BRINEZA settings document could not be validated.");
                }
            }
        }

        /// <summary>
        /// Hidden from COM. It loads both documents from disk, processes them and writes the result
        /// back over the HPR file. The file is only rewritten after Process returns, so a
        /// processing exception leaves it unchanged.
        /// </summary>
        [ComVisible(false)]
        public void ProcessFile(string BRINEZASettingsDocumentFilename, string HPRFilename)
        {
            lock (lockThis)
            {
                // Both flags are cleared so that Process validates the newly loaded documents
                // before using them.
                XHPRDocIsValid = false;
                XHPRCMSDocIsValid = false;
                processmessage = "";

                try
                {
                    // Only IOException and XmlException are wrapped with the file name; the
                    // original exception is kept as the inner exception.
                    XHPRCMSDoc = XDocument.Load(BRINEZASettingsDocumentFilename);
                }
                catch (IOException e)
                {
                    processmessage += "Error loading HPRCMS document from file " + BRINEZASettingsDocumentFilename + Environment.NewLine + e.Message + Environment.NewLine;
                    throw new IOException("Error loading HPRCMS document from file " + BRINEZASettingsDocumentFilename + Environment.NewLine + e.Message, e);
                }
                catch (XmlException e)
                {
                    processmessage += "Error parsing HPRCMS document from file" + Environment.NewLine + e.Message + Environment.NewLine;
                    throw new XmlException("Error parsing HPRCMS document from file" + Environment.NewLine + e.Message, e);
                }

                try
                {
                    // The settings document is loaded first, so a bad settings file is reported
                    // even when the report file is also bad.
                    XHPRDoc = XDocument.Load(HPRFilename);
                }
                catch (IOException e)
                {
                    processmessage += "Error loading HPR message from file " + HPRFilename + Environment.NewLine + e.Message + Environment.NewLine;
                    throw new IOException("Error loading HPR message from file " + HPRFilename + Environment.NewLine + e.Message, e);
                }
                catch (XmlException e)
                {
                    processmessage += "Error parsing HPR message from file" + Environment.NewLine + e.Message + Environment.NewLine;
                    throw new XmlException("Error parsing HPR message from file" + Environment.NewLine + e.Message, e);
                }

                // Any exception from Process leaves this method at once, so the save below is
                // skipped.
                Process();

                try
                {
                    // UTF8Encoding(false) writes the file without a byte-order mark.
                    using (XmlTextWriter xo = new XmlTextWriter(HPRFilename, new UTF8Encoding(false)))
                    {
                        XHPRDoc.Save(xo);
                    }
                }
                catch (IOException e)
                {
                    processmessage += "Error writing HPR message to file " + HPRFilename + Environment.NewLine + e.Message + Environment.NewLine;
                    throw new IOException("Error writing HPR message to file " + HPRFilename + Environment.NewLine + e.Message, e);
                }
                catch (SerializationException e)
                {
                    processmessage += "Error serializing HPR message. " + Environment.NewLine + e.Message + Environment.NewLine;
                    throw new SerializationException("Error serializing HPR message " + Environment.NewLine + e.Message, e);

                }

            }
        }

        /// <summary>
        /// Hidden from COM. It follows the same steps as ProcessFile, but writes the result to a
        /// separate destination, so the source report is never modified.
        /// </summary>
        [ComVisible(false)]
        public void ProcessAndCreateFile(string BRINEZASettingsDocumentFilename, string HPRFilenameSource, string HPRFilenameDestination)
        {
            lock (lockThis)
            {
                XHPRDocIsValid = false;
                XHPRCMSDocIsValid = false;
                processmessage = "";

                try
                {
                    XHPRCMSDoc = XDocument.Load(BRINEZASettingsDocumentFilename);
                }
                catch (IOException e)
                {
                    processmessage += "Error loading HPRCMS document from file " + BRINEZASettingsDocumentFilename + Environment.NewLine + e.Message + Environment.NewLine;
                    throw new IOException("Error loading HPRCMS document from file " + BRINEZASettingsDocumentFilename + Environment.NewLine + e.Message, e);
                }
                catch (XmlException e)
                {
                    processmessage += "Error parsing HPRCMS document from file" + Environment.NewLine + e.Message + Environment.NewLine;
                    throw new XmlException("Error parsing HPRCMS document from file" + Environment.NewLine + e.Message, e);
                }

                try
                {
                    XHPRDoc = XDocument.Load(HPRFilenameSource);
                }
                catch (IOException e)
                {
                    processmessage += "Error loading HPR message from file " + HPRFilenameSource + Environment.NewLine + e.Message + Environment.NewLine;
                    throw new IOException("Error loading HPR message from file " + HPRFilenameSource + Environment.NewLine + e.Message, e);
                }
                catch (XmlException e)
                {
                    processmessage += "Error parsing HPR message from file" + Environment.NewLine + e.Message + Environment.NewLine;
                    throw new XmlException("Error parsing HPR message from file" + Environment.NewLine + e.Message, e);
                }

                // Runs while the lock is held, so no other entry point can replace XHPRDoc between
                // processing and saving.
                Process();

                try
                {
                    // Creates or overwrites the destination file, without a byte-order mark.
                    using (XmlTextWriter xo = new XmlTextWriter(HPRFilenameDestination, new UTF8Encoding(false)))
                    {
                        XHPRDoc.Save(xo);
                    }
                }
                catch (IOException e)
                {
                    processmessage += "Error writing HPR message to file " + HPRFilenameDestination + Environment.NewLine + e.Message + Environment.NewLine;
                    throw new IOException("Error writing HPR message to file " + HPRFilenameDestination + Environment.NewLine + e.Message, e);
                }
                catch (SerializationException e)
                {
                    processmessage += "Error serializing HPR message. " + Environment.NewLine + e.Message + Environment.NewLine;
                    throw new SerializationException("Error serializing HPR message " + Environment.NewLine + e.Message, e);
                }

            }
        }

        /// <summary>
        /// Hidden from COM. It processes two strings in memory and returns the updated report
        /// through the ref parameter. A null settings string keeps the settings document already
        /// loaded, which is validated again because its flag was just cleared.
        /// </summary>
        [ComVisible(false)]
        public void ProcessText(string BRINEZASettingsDocument, ref string HPRDocument)
        {
            lock (lockThis)
            {
                XHPRDocIsValid = false;
                XHPRCMSDocIsValid = false;
                processmessage = "";

                // With a null string the current XHPRCMSDoc is used as is; Process fails if none
                // is loaded.
                if (BRINEZASettingsDocument != null)
                {
                    try
                    {
                       XHPRCMSDoc = XDocument.Parse(BRINEZASettingsDocument);
                    }
                    catch (XmlException e)
                    {
                        processmessage += "Error parsing HPRCMS document from string." + Environment.NewLine + e.Message + Environment.NewLine;
                        throw new XmlException("Error parsing HPRCMS document from string." + Environment.NewLine + e.Message, e);
                    }
                }

                try
                {
                    // The report must always be given here, unlike the overload that returns a
                    // string.
                    XHPRDoc = XDocument.Parse(HPRDocument);
                }
                catch (XmlException e)
                {
                    processmessage += "Error parsing HPR message from string." + Environment.NewLine + e.Message + Environment.NewLine;
                    throw new XmlException("Error parsing HPR message from string." + Environment.NewLine + e.Message, e);
                }


                Process();

                try
                {
                    // The result is written with a utf-8 declaration and replaces the caller's
                    // string only after Process succeeded.
                    using (var stringWriter = new StringWriterWithEncoding())
                    {
                        XHPRDoc.Save(stringWriter);
                        HPRDocument = stringWriter.ToString();
                    }
                }
                catch (SerializationException e)
                {
                    processmessage += "Error serializing HPR message." + Environment.NewLine + e.Message + Environment.NewLine;
                    throw new SerializationException("Error serializing HPR message." + Environment.NewLine + e.Message, e);
                }

            }
        }

        /// <summary>
        /// Hidden from COM. It processes strings and returns the updated report. A null argument
        /// reuses the document already loaded, which is still validated again because both flags
        /// were cleared.
        /// </summary>
        [ComVisible(false)]
        public string ProcessText(string BRINEZASettingsDocument, string HPRDocument)
        {
            lock (lockThis)
            {
                XHPRDocIsValid = false;
                XHPRCMSDocIsValid = false;
                processmessage = "";

                if (BRINEZASettingsDocument != null)
                {
                    try
                    {
                        XHPRCMSDoc = XDocument.Parse(BRINEZASettingsDocument);
                    }
                    catch (XmlException e)
                    {
                        processmessage += "Error parsing HPRCMS document from string." + Environment.NewLine + e.Message + Environment.NewLine;
                        throw new XmlException("Error parsing HPRCMS document from string." + Environment.NewLine + e.Message, e);
                    }
                }

                // A null report string keeps the report from an earlier parse or property
                // assignment.
                if (HPRDocument != null)
                {
                    try
                    {
                        XHPRDoc = XDocument.Parse(HPRDocument);
                    }
                    catch (XmlException e)
                    {
                        processmessage += "Error parsing HPR message from string." + Environment.NewLine + e.Message + Environment.NewLine;
                        throw new XmlException("Error parsing HPR message from string." + Environment.NewLine + e.Message, e);
                    }
                }

                Process();

                try
                {
                    // The returned text is the report after Process has added its results.
                    using (var stringWriter = new StringWriterWithEncoding())
                    {
                        XHPRDoc.Save(stringWriter);
                        return stringWriter.ToString();
                    }
                }
                catch (SerializationException e)
                {
                    processmessage += "Error serializing HPR document." + Environment.NewLine + e.Message + Environment.NewLine;
                    throw new SerializationException("Error serializing HPR document." + Environment.NewLine + e.Message, e);
                }

            }

        }

        /// <summary>
        /// Hidden from COM. It runs the whole calculation on the loaded documents and edits XHPRDoc
        /// in place. Every check or data failure throws an XmlException whose text is in
        /// processmessage. It takes no lock, so callers outside this class must not run it
        /// concurrently with the entry points.
        /// </summary>
        [ComVisible(false)]
        public void Process()
        {
            if (onProgressEvent != null) onProgressEvent(this, new ProgressEventArgs(IDnum, "Checking HPR Document", 10, 100));
            // Messages from the loading steps of the calling entry point are discarded here.
            processmessage = "";

            int retint = 0;

            // A document already validated through a ParseAndValidate method is not checked again.
            if (!XHPRDocIsValid)
            {
                retint = CheckHPRDocument();
                // CheckHPRDocument has already appended the reason to processmessage.
                if (retint != 0) throw new XmlException("HPR message could not be validated.");
            }
            if (onProgressEvent != null) onProgressEvent(this, new ProgressEventArgs(IDnum, "Checking HPRCMS Document", 40, 100));
            if (!XHPRCMSDocIsValid)
            {
                retint = CheckHPRCMSDocument();
                if (retint != 0) throw new XmlException("HPRCMS document could not be validated.");
            }

            if (onProgressEvent != null) onProgressEvent(this, new ProgressEventArgs(IDnum, "Initiating Process", 45, 100));

            int i;

            // Every element lookup below uses the root's namespace, so Machine, ObjectDefinition
            // and Stem must share it.
            XNamespace ns = XHPRDoc.Root.Name.Namespace;
            // Each Machine gets its own array of definitions, so object keys only need to be
            // unique within one Machine.
            foreach (XElement Machine in XHPRDoc.Root.Elements(ns + "Machine")) //måste iterera flera maskiner i processen. De tas i nin ordning
            {
                int numberofdefinitions = Machine.Elements(ns + "ObjectDefinition").Count();

                // One helper per ObjectDefinition. The array index, not the key, is what later
                // code stores and passes around.
                ObjectDefinitionClass[] ObjectDefinition = new ObjectDefinitionClass[numberofdefinitions];

                for (i = 0; i < ObjectDefinition.Count(); i++)
                    ObjectDefinition[i] = new ObjectDefinitionClass();

                i = 0;
                foreach (XElement ObjectDef in Machine.Elements(ns + "ObjectDefinition"))
                {
                    // ObjectKey must parse as an int. Stems are matched later by comparing this
                    // int's text with the stem's ObjectKey text, so a stem value "07" would not
                    // match key 7.
                    ObjectDefinition[i].ObjectKey = int.Parse(ObjectDef.Element(ns + "ObjectKey").Value);
                    ObjectDefinition[i].XObjectDefinition = ObjectDef;
                    // The Machine is kept so that PrepareSettings can find the Machine's
                    // ProductDefinition elements.
                    ObjectDefinition[i].XMachine = Machine;
                    i++;
                }

                int numberofstems = Machine.Elements(ns + "Stem").Count();

                // A Machine without stems adds nothing to the report; its definitions are not even
                // given settings.
                if (numberofstems > 0)
                {
                    if (onProgressEvent != null) onProgressEvent(this, new ProgressEventArgs(IDnum, "Preparing stem help classes (" + numberofstems.ToString() + " stems)", 50, 100));

                    // First pass: each stem is handed to its definition, so that coordinates, mean
                    // position and species groups are known before any settings are chosen.
                    for (int j = 0; j < numberofstems; j++) //Loop över stam i stamlistan
                    {
                        XElement Stem = Machine.Elements(ns + "Stem").ElementAt(j);

                        // Linear search by key. When no definition matches, i ends equal to the
                        // array length.
                        i = 0;
                        foreach (ObjectDefinitionClass ObjDef in ObjectDefinition)
                        {
                            if (ObjDef.ObjectKey.ToString() == Stem.Element(ns + "ObjectKey").Value)
                            {
                                break;
                            }
                            i++;
                        }
                        if (i < ObjectDefinition.Count())
                        {
                            // The range only applies when at least one bound is set. With start
                            // 100 and stop 0, stem 150 is added and stem 50 is not. A filtered
                            // stem still gets results in the later passes.
                            if (stemnumberstart > 0 | stemnumberstop > 0)
                            {
                                //Parse the stem number as a long to enable processing of files with very large stem numbers (But less than max unsigned long!)
                                long stemno = long.Parse(Stem.Element(ns + "StemNumber").Value);
                                if ((stemno >= stemnumberstart | stemnumberstart == 0) & (stemno <= stemnumberstop | stemnumberstop == 0))
                                {
                                    ObjectDefinition[i].AddStem(Stem);
                                }
                            }
                            else
                                ObjectDefinition[i].AddStem(Stem);
                        }
                        else
                        {
                            // An unknown ObjectKey stops the whole run. The (string) cast gives
                            // null for a missing StemNumber, which concatenates as empty text.
                            processmessage += "ObjectKey " + Stem.Element(ns + "ObjectKey").Value + " in stem " + (string)Stem.Element(ns + "StemNumber") + " is not defined" + Environment.NewLine;
                            throw new XmlException(processmessage);
                        }
                    }
                    //Setting in default values and settings for each defined object
                    foreach (ObjectDefinitionClass OD in ObjectDefinition)
                    {
                        //Find the corect settings item (it may eighter be general or specific)
                        if (!OD.FindSettingsItem(XHPRCMSDoc))
                        {
                            // Every definition needs a settings item, including definitions that
                            // received no stems.
                            processmessage += "Failed to find a SettingsItem for ObjectKey " + OD.ObjectKey.ToString() + Environment.NewLine;
                            throw new XmlException(processmessage);
                        }
                        // PrepareSettings reads the item chosen by FindSettingsItem, and
                        // FindSettingsItem needs the mean position gathered by AddStem. That is
                        // why these steps follow the first pass.
                        OD.PrepareSettings();
                    }

                    // Gets exactly one entry per Stem element in document order, so index j always
                    // refers to stem j. Excluded placeholders keep that alignment.
                    List<StemClass> stemclasslist = new List<StemClass>();
                    // The XML of the preceding stem, used when two stems are joined.
                    XElement PreviousStem = null;

                    // Reported at 60 percent before the per-stem calculations start.
                    if (onProgressEvent != null) onProgressEvent(this, new ProgressEventArgs(IDnum, "Adding " + numberofstems.ToString() + " stems to help classes", 60, 100));

                    //Performing calculations
                    if(numberofstems > 0) PreviousStem = Machine.Elements(ns + "Stem").ElementAt(0);
                    for (int j = 0; j < numberofstems; j++) //Loop över stam i stamlistan
                    {
                        // Any BRINEZAResults from an earlier run are removed first. A stem without
                        // Extension throws NullReferenceException, which is caught and ignored.
                        XElement Stem = Machine.Elements(ns + "Stem").ElementAt(j);
                        //ta bort existerande results i xml-strukturen
                        try { Stem.Element(ns + "Extension").Element(ns + "BRINEZAResults").Remove(); }
                        catch (NullReferenceException) { }
                        // The definition index found for stem j-1 in the previous iteration. It is
                        // used below to optimize that stem once its join decision is final.
                        int previousdefinition = i;
                        int countobjdev = ObjectDefinition.Count();
                        for (i = 0; i < countobjdev; i++)
                        {
                            if (ObjectDefinition[i].ObjectKey.ToString() == Stem.Element(ns + "ObjectKey").Value)
                            {
                                break;
                            }
                        }

                        // After the first pass every stem has a matching definition, so this
                        // branch is the one taken.
                        if (i < ObjectDefinition.Count())
                        {
                            // PrepareStemClass turns the stem's XML into a StemClass with DBH,
                            // logs, volumes, coordinates and, for processed stems, height and
                            // crown height.
                            stemclasslist.Add(ObjectDefinition[i].PrepareStemClass(Stem));
                            // The owning definition's key is copied so that the later site-index
                            // and finishing steps can pick out this object's stems.
                            stemclasslist.Last().ObjectKey = ObjectDefinition[i].ObjectKey;

                            // Stem j-1 is only finalized now, because joining it with stem j may
                            // still replace it.
                            if (j > 0)
                            {
                                // Two consecutive single-tree-processed stems of the same object
                                // and species group are merged when the earlier one ends with a
                                // top diameter above 150, that diameter is larger than the later
                                // stem's DBH, and their total log length is under 3800. Example:
                                // DPW 180, next DBH 170 and lengths 2000 and 1500 join; next DBH
                                // 190 does not.
                                if (!stemclasslist[j - 1].Exclude & !stemclasslist[j].Exclude)
                                {
                                    if (stemclasslist[j].ProcessingCategory == StemClass.ProcessingCategories.SingleTreeProcessing & stemclasslist[j - 1].ProcessingCategory == StemClass.ProcessingCategories.SingleTreeProcessing)
                                    {
                                        if (stemclasslist[j].ObjectKey == stemclasslist[j - 1].ObjectKey)
                                            if (stemclasslist[j].SpeciesGroupKey == stemclasslist[j - 1].SpeciesGroupKey)
                                            {
                                                if (stemclasslist[j - 1].DPW > 150 & stemclasslist[j - 1].DPW > stemclasslist[j].DBH)
                                                {
                                                    if (stemclasslist[j - 1].HPW + stemclasslist[j].HPW < 3800)
                                                    {
                                                        // The earlier entry is rebuilt from a copy holding
                                                        // both stems' logs. The later entry becomes an
                                                        // excluded blank, so stemclasslist stays aligned and
                                                        // that stem's results are removed later.
                                                        stemclasslist[j - 1] = ObjectDefinition[i].PrepareStemClass(JoinStems(PreviousStem, Stem));
                                                        stemclasslist[j - 1].Joined = true;
                                                        stemclasslist[j - 1].ObjectKey = ObjectDefinition[i].ObjectKey;
                                                        stemclasslist[j] = new StemClass();
                                                        stemclasslist[j].Exclude = true;
                                                    }
                                                }
                                            }
                                    }
                                }
                                // Learns class means from stem j-1 with its own definition, now
                                // that the stem can no longer be joined.
                                ObjectDefinition[previousdefinition].StemValuesOptimization(ref stemclasslist, j - 1);
                            }
                        }
                        else
                        {
                            // An excluded placeholder keeps stemclasslist aligned with the Stem
                            // elements.
                            stemclasslist.Add(new StemClass());
                            stemclasslist.Last().Exclude = true;
                        }
                        // Kept for a possible join with the next stem.
                        PreviousStem = Stem;
                    }
                    // The last stem has no successor to join with, so it is optimized after the
                    // loop with the definition found for it.
                    if(numberofstems > 0) ObjectDefinition[i].StemValuesOptimization(ref stemclasslist, numberofstems - 1);

                    if (onProgressEvent != null) onProgressEvent(this, new ProgressEventArgs(IDnum, "Estimating StemValues", 80, 100));
                    // Each definition turns its learned class means into defaults. It then fills
                    // in estimated values for its stems that were not single-tree processed, which
                    // needs all stems to have been seen.
                    foreach (var OD in ObjectDefinition)
                    {
                        OD.StemValuesOptimizationFinish(ref stemclasslist);
                    }

                    //Copy settings till extension
                    foreach (var OD in ObjectDefinition)
                    {
                        // Runs after the learning step, so the "Default and StemDefaultValues"
                        // mode can write the learned means into the ObjectDefinition.
                        OD.CopySettings();
                    }
                    if (onProgressEvent != null) onProgressEvent(this, new ProgressEventArgs(IDnum, "Determining site index", 80, 100));
                    // Site indexes are set before results, because biomass functions and
                    // DominantHeight read them from each StemClass.
                    foreach (var OD in ObjectDefinition)
                    {
                        // Only definitions whose settings use a function or result that needs site
                        // index get one. For the others, SiteIndex stays as PrepareStemClass left
                        // it.
                        if (OD.SIneeded)
                        {
                            // EstimateSI is false only when the settings give a Fixed site index.
                            if (OD.EstimateSI)
                            {
                                // The grid method needs every stem of the object to have usable
                                // coordinates. Otherwise stems are grouped by their position in
                                // the list.
                                if(OD.stemswocoords == 0)
                                {
                                    // Grid cells are 15 RT90 units square: a stem at RT90X = Xmin
                                    // + 40 falls in column 2.
                                    int dim = 15;
                                    // Maps each occupied grid cell to the stemclasslist indices of
                                    // this object's stems inside it.
                                    Dictionary<Point, IList<int>> XYmatrise = new Dictionary<Point, IList<int>>();

                                    List<IntRectangle> SIAreas;
                                    IntRectangle WholeRegion = new IntRectangle();
                                    // Counts stems of other objects; the count is not used
                                    // further.
                                    i = 0;
                                    foreach (StemClass stemclass in stemclasslist)
                                    {
                                        if (stemclass.ObjectKey == OD.ObjectKey)
                                        {
                                            // Every stem of the object starts with the configured
                                            // default, and an area with enough measured heights
                                            // overrides it below.
                                            stemclass.SiteIndex = OD.DefaultSI;
                                            stemclass.SIPine = OD.SIPine;
                                            // Offsets from the object's minimum coordinates make
                                            // the cells start at (0,0).
                                            Point thispoint = new Point((int)((stemclass.RT90X - OD.RT90Xmin) / dim), (int)((stemclass.RT90Y - OD.RT90Ymin) / dim));
                                            IList<int> listindex;
                                            if (!XYmatrise.TryGetValue(thispoint, out listindex))
                                            {
                                                // Creates the list for a cell on its first stem and
                                                // stores it in the dictionary in the same statement.
                                                listindex = (XYmatrise[thispoint] = new List<int>());
                                            }

                                            // The stem's index in stemclasslist is stored, so
                                            // later code can update the StemClass directly.
                                            listindex.Add(stemclasslist.IndexOf(stemclass));
                                        }
                                        else
                                        {
                                            i++; //Count number of index that is not in stemclasslist
                                        }
                                    }

                                    // WholeRegion spans all cells of the object, from (0,0) to the
                                    // cell holding the maximum coordinates.
                                    WholeRegion.x0 = 0;
                                    WholeRegion.y0 = 0;
                                    WholeRegion.x1 = (int)((OD.RT90Xmax - OD.RT90Xmin) / dim);
                                    WholeRegion.y1 = (int)((OD.RT90Ymax - OD.RT90Ymin) / dim);

                                    // Hands the region and the occupied cells to GetSIAreas. Each
                                    // returned rectangle, in cell units, then gets one estimated
                                    // site index.
                                    SIAreas = OD.GetSIAreas(XYmatrise, WholeRegion, 100, 0);

                                    List<int> pineheights = new List<int>();
                                    List<int> spruceheights = new List<int>();
                                    double sumpinevolume = 0;
                                    double sumsprucevolume = 0;
                                    int EstimatedSI = 0;
                                    bool EstimatedSIPine = true;

                                    // Sums and height lists are reset for every area, so each area
                                    // is judged only on its own stems.
                                    foreach (IntRectangle SIArea in SIAreas)
                                    {
                                        List<int> Indexcand = new List<int>();
                                        sumpinevolume = 0;
                                        sumsprucevolume = 0;
                                        pineheights.Clear();
                                        spruceheights.Clear();

                                        // A cell counts when its column and row lie inside the
                                        // rectangle, with both bounds included.
                                        foreach (KeyValuePair<Point, IList<int>> kvp in XYmatrise)
                                            if (kvp.Key.X >= SIArea.x0 & kvp.Key.X <= SIArea.x1 & kvp.Key.Y >= SIArea.y0 & kvp.Key.Y <= SIArea.y1)
                                            {
                                                foreach (int stemindex in kvp.Value)
                                                {
                                                    // Every stem in the area becomes a candidate,
                                                    // including stems whose height or species keeps it
                                                    // out of the sums.
                                                    Indexcand.Add(stemindex);
                                                    // Species 1 and 2 are the codes PrepareSettings
                                                    // derives from the function names. Stems of other
                                                    // species are updated below but do not influence the
                                                    // estimate.
                                                    if (stemclasslist[stemindex].Species == 1)
                                                    {
                                                        if (stemclasslist[stemindex].Height > 0) //height=0 if <LogDiameter logDiameterPosition="To Root Collar" referenceType="Top ob"> missing
                                                        {
                                                            pineheights.Add((int)(Math.Round(stemclasslist[stemindex].Height)));
                                                            sumpinevolume += stemclasslist[stemindex].VolumeOBLastCut;
                                                        }
                                                    }
                                                    else if (stemclasslist[stemindex].Species == 2)
                                                    {
                                                        if (stemclasslist[stemindex].Height > 0) //height=0 if <LogDiameter logDiameterPosition="To Root Collar" referenceType="Top ob"> missing
                                                        {
                                                            spruceheights.Add((int)(Math.Round(stemclasslist[stemindex].Height)));
                                                            sumsprucevolume += stemclasslist[stemindex].VolumeOBLastCut;
                                                        }
                                                    }
                                                }
                                            }

                                        // Zero means no estimate for this area, so its stems keep
                                        // the default.
                                        EstimatedSI = 0; 
                                        // Species 1 is used when its volume is at least that of
                                        // species 2, is positive, and has more than 30 heights.
                                        // Otherwise species 2 is used if it has more than 30
                                        // heights.
                                        if (sumpinevolume >= sumsprucevolume & sumpinevolume > 0 & pineheights.Count > 30)
                                        {
                                            pineheights.Sort();
                                            // The sorted heights give a 90th-percentile value.
                                            // With 40 heights, Math.Round(36) - 1 gives index 35.
                                            // Dividing by 100 and rounding turns 2240 into site
                                            // index 22, so cm become m as in GetUnit.
                                            EstimatedSI = pineheights[(int)Math.Round(pineheights.Count * 0.9) - 1];
                                            EstimatedSI = (int)Math.Round((double)EstimatedSI / 100);
                                            EstimatedSIPine = true;
                                        }
                                        else if (spruceheights.Count > 30)
                                        {
                                            spruceheights.Sort();
                                            // Math.Round rounds halves to even: with 35 heights,
                                            // 31.5 becomes 32, so index 31 is used.
                                            EstimatedSI = spruceheights[((int)Math.Round(spruceheights.Count * 0.9)) - 1];
                                            EstimatedSI = (int)Math.Round((double)EstimatedSI / 100);
                                            EstimatedSIPine = false;
                                        }
                                        // With too few heights EstimatedSI stays 0, and the stems
                                        // keep the default set above.
                                        if (EstimatedSI > 0)
                                        {
                                            // Every candidate in the area gets the estimate,
                                            // including stems of other species and stems without
                                            // height.
                                            foreach (int stemindex in Indexcand)
                                            {
                                                stemclasslist[stemindex].SiteIndex = EstimatedSI;
                                                stemclasslist[stemindex].SIPine = EstimatedSIPine;
                                            }
                                        }

                                    }
                                }
                                else
                                {
                                    // Without complete coordinates, stems are grouped in runs of
                                    // list positions instead of grid areas.
                                    List<int> pineheights = new List<int>();
                                    List<int> spruceheights = new List<int>();
                                    double sumpinevolume = 0;
                                    double sumsprucevolume = 0;
                                    int EstimatedSI = 0;
                                    bool EstimatedSIPine = true;
                                    // Counts entries of all objects, since stemclasslist is shared
                                    // by the whole Machine.
                                    int stemlistlength = stemclasslist.Count;
                                    // k jumps to i, which the inner loop leaves at upperlimit, so
                                    // the chunks follow each other without gaps.
                                    for (int k = 0; k < stemlistlength; k = i) 
                                    {
                                        // A chunk is 100 entries, and the last one absorbs any
                                        // remainder under 100. With 250 entries the chunks are
                                        // 0–99 and 100–249.
                                        int upperlimit = k + 100;
                                        if (upperlimit + 100 > stemlistlength)
                                            upperlimit = stemlistlength;
                                        sumpinevolume = 0;
                                        sumsprucevolume = 0;
                                        pineheights.Clear();
                                        spruceheights.Clear();
                                        // Entries of other objects count toward the chunk size but
                                        // are skipped by the key test.
                                        for (i = k; i < upperlimit; i++)
                                        {
                                            if (stemclasslist[i].ObjectKey == OD.ObjectKey)
                                            {
                                                // The default is set first and stays for any chunk
                                                // without enough heights.
                                                stemclasslist[i].SiteIndex = OD.DefaultSI;
                                                stemclasslist[i].SIPine = OD.SIPine;
                                                if (stemclasslist[i].Species == 1)
                                                {
                                                    // Heights are added as they are, so a stem with
                                                    // height 0 counts here.
                                                    pineheights.Add((int)(Math.Round(stemclasslist[i].Height)));
                                                    sumpinevolume += stemclasslist[i].VolumeOBLastCut;
                                                }
                                                else if (stemclasslist[i].Species == 2)
                                                {
                                                    spruceheights.Add((int)(Math.Round(stemclasslist[i].Height)));
                                                    sumsprucevolume += stemclasslist[i].VolumeOBLastCut;
                                                }
                                            }
                                        }
                                        EstimatedSI = 0;
                                        // The same choice as in the grid branch: species 1 needs
                                        // at least equal volume and more than 30 heights, and
                                        // species 2 needs more than 30 heights.
                                        if (sumpinevolume >= sumsprucevolume & sumpinevolume > 0 & pineheights.Count > 30)
                                        {
                                            pineheights.Sort();
                                            // 90th percentile of the sorted heights, divided by
                                            // 100 and rounded: 40 heights use index 35.
                                            EstimatedSI = pineheights[(int)Math.Round(pineheights.Count * 0.9) - 1];
                                            EstimatedSI = (int)Math.Round((double)EstimatedSI / 100);
                                            EstimatedSIPine = true;
                                        }
                                        else if(spruceheights.Count > 30)
                                        {
                                            spruceheights.Sort();
                                            EstimatedSI = spruceheights[((int)Math.Round(spruceheights.Count * 0.9)) - 1];
                                            EstimatedSI = (int)Math.Round((double)EstimatedSI / 100);
                                            EstimatedSIPine = false; 
                                        }
                                        // Only a chunk with an estimate overrides the defaults set
                                        // above.
                                        if (EstimatedSI > 0)
                                        {
                                            // Leaves i at upperlimit again, which the outer loop
                                            // then uses as the next k.
                                            for (i = k; i < upperlimit; i++)
                                                if (stemclasslist[i].ObjectKey == OD.ObjectKey)
                                                {
                                                    stemclasslist[i].SiteIndex = EstimatedSI;
                                                    stemclasslist[i].SIPine = EstimatedSIPine;
                                                }
                                        }

                                    }
                                }

                            }
                            else //eq to site index is not estimated
                            {
                                //Set the fixed or default sindex
                                foreach (var sc in stemclasslist)
                                {
                                    // Without estimation, every stem of the object gets the fixed
                                    // or default site index and species flag.
                                    if (sc.ObjectKey == OD.ObjectKey)
                                    {
                                        sc.SiteIndex = OD.DefaultSI;
                                        sc.SIPine = OD.SIPine;
                                    }
                                }                                
                            }
                        }
                    }

                    // Reported at 90 percent before the per-stem results are written.
                    if (onProgressEvent != null) onProgressEvent(this, new ProgressEventArgs(IDnum, "Calculating results", 90, 100));

                    //Presenting results
                    i = 0;
                    // i counts Stem elements here. It is saved in stemindex while i is reused to
                    // find the stem's definition, then put back and incremented. stemindex is
                    // therefore always this stem's index in stemclasslist.
                    foreach (XElement Stem in Machine.Elements(ns + "Stem"))
                    {
                        int stemindex = i;
                        i = 0;
                        foreach (var OD in ObjectDefinition)
                        {
                            if (OD.ObjectKey.ToString() == Stem.Element(ns + "ObjectKey").Value)
                            {
                                break;
                            }
                            i++;
                        }
                        if (i < ObjectDefinition.Count())
                        {
                            // PrepareResults also removes old results of excluded stems. It
                            // returns false only when a new Extension cannot be placed.
                            if (!ObjectDefinition[i].PrepareResults(ref stemclasslist, stemindex, Stem))
                            {
                                // The stem's own namespace is used for the message lookup.
                                ns = Stem.Name.Namespace;
                                processmessage += "Calculations failed at StemNumber=" + Stem.Element(ns + "StemNumber").Value + " ";
                                throw new XmlException(processmessage);
                            }
                        }
                        i = stemindex;
                        i++;
                    }
                }
                // Reported for every Machine, so a report with several Machines reaches 100 more
                // than once.
                if (onProgressEvent != null) onProgressEvent(this, new ProgressEventArgs(IDnum, "Done", 100, 100));
            }
        }

        /// <summary>
        /// Hidden from COM. It runs one TaskInfo and reports the outcome through
        /// onProcessTaskDoneEvent rather than by throwing. Processing errors are caught and sent as
        /// a failed task.
        /// </summary>
        [ComVisible(false)]
        public void ProcessTask(TaskInfo ti)
        {
            lock (lockThis)
            {
                // The number format is set again because it applies only to the calling thread,
                // which may differ from the thread that ran the constructor.
                SetCultureInfoNumberFormat();
                // The task id is kept so that progress events from Process can be linked to this
                // task.
                IDnum = ti.IDnum;
                DisableHPRValidation = ti.DisableHPRValidation;
                processmessage = "";
                // Both documents are cleared so nothing from an earlier task can be used for this
                // one.
                XHPRCMSDoc = null;
                XHPRDoc = null;

                // BothText and BothFile are the cases handled here.
                switch (ti.RefType)
                {
                    case TaskInfo.RefTypes.BothText:
                        if (onProgressEvent != null) onProgressEvent(this, new ProgressEventArgs(IDnum, "Converting documents to xml", 40, 100));

                        try
                        {
                            // Parse errors are collected instead of thrown. The task is then
                            // reported as failed below.
                            XHPRCMSDoc = XDocument.Parse(ti.HPRCMSDocRef);
                        }
                        catch (XmlException e)
                        {
                            processmessage += "BRINEZA settings document could not be parsed " + Environment.NewLine + e.Message + Environment.NewLine;
                        }

                        try
                        {
                            XHPRDoc = XDocument.Parse(ti.HPRRef);
                        }
                        catch (XmlException e)
                        {
                            processmessage += "HPR message could not be parsed" + Environment.NewLine + e.Message + Environment.NewLine;
                        }

                        // The new documents have not been validated yet, so Process checks both.
                        XHPRCMSDocIsValid = false;
                        XHPRDocIsValid = false;

                        // A task is only processed when both documents were read; otherwise it
                        // fails with the collected messages.
                        if (XHPRCMSDoc != null & XHPRDoc != null)
                        {
                            try
                            {
                                Process();
                                // The updated report replaces the text in ti.HPRRef, so the caller
                                // reads the result from the same TaskInfo given in the event.
                                SerializeXDocumentToString(XHPRDoc, ref ti.HPRRef);

                                // false as the first argument marks a successful task.
                                if (onProcessTaskDoneEvent != null) onProcessTaskDoneEvent(this, new ProcessTaskEventArgs(false, ti, processmessage));
                            }
                            catch
                            {
                                // Any exception from Process or from serialization becomes a
                                // failed task. processmessage holds the details that Process
                                // recorded before throwing.
                                if (onProcessTaskDoneEvent != null) onProcessTaskDoneEvent(this, new ProcessTaskEventArgs(true, ti, processmessage));
                            }
                        }
                        else
                            if (onProcessTaskDoneEvent != null) onProcessTaskDoneEvent(this, new ProcessTaskEventArgs(true, ti, processmessage));

                        break;

                    case TaskInfo.RefTypes.BothFile:
                        if (onProgressEvent != null) onProgressEvent(this, new ProgressEventArgs(IDnum, "Loading documents from file", 40, 100));

                        try
                        {
                            // Both IO and XML errors are caught, so a missing file also ends as a
                            // failed task instead of an exception.
                            XHPRCMSDoc = XDocument.Load(ti.HPRCMSDocRef);
                        }
                        catch (XmlException e)
                        {
                            processmessage += "BRINEZA settings document could not be loaded " + Environment.NewLine + e.Message + Environment.NewLine;
                        }
                        catch (IOException e)
                        {
                            processmessage += "BRINEZA settings document could not be loaded " + Environment.NewLine + e.Message + Environment.NewLine;
                        }

                        try
                        {
                            // The report file is loaded from the same path that is later
                            // overwritten.
                            XHPRDoc = XDocument.Load(ti.HPRRef);
                        }
                        catch (XmlException e)
                        {
                            processmessage += "HPR message could not be loaded" + Environment.NewLine + e.Message + Environment.NewLine;
                        }
                        catch (IOException e)
                        {
                            processmessage += "HPR message could not be loaded" + Environment.NewLine + e.Message + Environment.NewLine;
                        }

                        XHPRCMSDocIsValid = false;
                        XHPRDocIsValid = false;

                        // Both documents must have loaded for the task to run.
                        if (XHPRCMSDoc != null & XHPRDoc != null)
                        {
                            try
                            {
                                Process();
                                // The report file in ti.HPRRef is overwritten in place. A failed write is reported as an error.
                                bool saved = SerializeXDocumentToFile(XHPRDoc, ti.HPRRef);
                                // Reports failure when the file write failed, although processing
                                // succeeded.
                                if (onProcessTaskDoneEvent != null) onProcessTaskDoneEvent(this, new ProcessTaskEventArgs(!saved, ti, processmessage));
                            }
                            catch
                            {
                                if (onProcessTaskDoneEvent != null) onProcessTaskDoneEvent(this, new ProcessTaskEventArgs(true, ti, processmessage));
                            }
                        }
                        else
                            if (onProcessTaskDoneEvent != null) onProcessTaskDoneEvent(this, new ProcessTaskEventArgs(true, ti, processmessage));

                        break;
                }
            }
        }

        /// <summary>
        /// double.Parse and ToString use the thread culture. A culture with a decimal comma would
        /// misread values such as "63.5" and write results with commas, so the separator is forced
        /// to ".".
        /// </summary>
        private static void SetCultureInfoNumberFormat()
        {
            //Update culture info on this thread to use . as number decimal separator
            CultureInfo HPRProcessorCultureInfo = (CultureInfo)CultureInfo.CurrentCulture.Clone();
            // Only the decimal separator is changed; other settings of the current culture are
            // kept.
            HPRProcessorCultureInfo.NumberFormat.NumberDecimalSeparator = ".";
            // Affects the calling thread only.
            Thread.CurrentThread.CurrentCulture = HPRProcessorCultureInfo;
        }

        /// <summary>
        /// Saves the loaded report as UTF-8-declared text into the ref string. It returns false and
        /// records a message when a SerializationException occurs.
        /// </summary>
        private bool SerializeXDocumentToString(XDocument XDoc, ref string XMLTxt)
        {
            try
            {
                using (var stringWriter = new StringWriterWithEncoding())
                {
                    XHPRDoc.Save(stringWriter);
                    XMLTxt = stringWriter.ToString();
                }
                return true;

            }
            catch (SerializationException ex)
            {
                processmessage += "Error serializing XML document " + Environment.NewLine + ex.Message + Environment.NewLine;
                return false;
            }
        }

        /// <summary>
        /// Writes the loaded report to FileName as UTF-8 without byte-order mark. IO and
        /// serialization failures return false with a message instead of throwing.
        /// </summary>
        private bool SerializeXDocumentToFile(XDocument XDoc, string FileName)
        {
            try
            {
                using (XmlTextWriter xo = new XmlTextWriter(FileName, new UTF8Encoding(false)))
                {
                    XHPRDoc.Save(xo);
                }
                return true;
            }
            catch (SerializationException e)
            {
                processmessage += "Error writing HPR file " + FileName + Environment.NewLine + e.Message + Environment.NewLine;
                return false;
            }
            catch (IOException e)
            {
                processmessage += "Error writing HPR file " + FileName + Environment.NewLine + e.Message + Environment.NewLine;
                return false;
            }
        }

        /// <summary>
        /// Returns 0 when the report may be processed and -1 otherwise, with a reason appended to
        /// processmessage for each failure.
        /// </summary>
        private int CheckHPRDocument()
        {
            if (XHPRDoc != null)
            {
                // A disabled check accepts the document as it is, so Process works on it without
                // any schema or structure test.
                if (DisableHPRValidation) //Special case if this is disabled from an outer method!
                {
                    //Disable this document fully
                    XHPRDocIsValid = true;
                    return 0;
                }
                else
                {       
                    //Special check due to special case if DisableHPRValidation is true
                    if (DisableHPRValidation)
                    {
                        processmessage += "DisableHPRValidation = True";
                    }
                    else
                    {
                        // The validation setting is recorded in processmessage before the checks
                        // run.
                        processmessage += "DisableHPRValidation = False";
                    }

                    //Run HPR'checks'
                    if (XHPRDoc.Root != null)
                    {
                        XNamespace ns = XHPRDoc.Root.Name.Namespace;
                        // At least one Machine element is needed, since Process works per Machine.
                        if (XHPRDoc.Root.Elements(ns + "Machine").Count() > 0)
                        {
                            // Schema validation also sets XHPRDocIsValid.
                            if ((ValidateHPRMessage())) //test av rot och stam.
                            {
                                return 0;
                            }
                            else
                            {
                                processmessage += "HPR message could not be validated" + Environment.NewLine;
                                return -1;
                            }
                        }
                        else
                        {
                            processmessage += "HPR root node contains no Machine elements" + Environment.NewLine;
                            return -1;
                        }
                    }
                    else
                    {
                        processmessage += "Root node in HPR-file could not be found" + Environment.NewLine;
                        return -1;
                    }
                }

            }
            else
            {
                processmessage += "No HPR message loaded" + Environment.NewLine;
                return -1;
            }
        }

        /// <summary>
        /// Returns 0 only for a document whose root is BRINEZASettingsDocument, that has at least one
        /// BRINEZASettings child and passes schema validation.
        /// </summary>
        private int CheckHPRCMSDocument()
        {
            //Denna metod kollar om processmetoden ska fortsätta eller avbrytas!
            if (XHPRCMSDoc != null)
            {
                if (XHPRCMSDoc.Root != null)
                {
                    XNamespace ns = XHPRCMSDoc.Root.Name.Namespace;
                    // Only the local name is checked here; ValidateSettings checks the namespace.
                    if (XHPRCMSDoc.Root.Name.LocalName == "BRINEZASettingsDocument")
                    {
                        // At least one settings block is needed, since FindSettingsItem takes its
                        // items from a BRINEZASettings element.
                        if(XHPRCMSDoc.Root.Elements(ns + "BRINEZASettings").Count() > 0)
                        {
                            // A zero return is possible only after ValidateSettings has set the
                            // validity flag.
                            if (ValidateSettings()) //test av rot och stam.
                            {
                                return 0;
                            }
                            else
                            {
                                processmessage += "BRINEZA settings document could not be validated" + Environment.NewLine;
                                return -1;
                            }
                        }
                        else
                        {
                            processmessage += "No BRINEZASettings elements found" + Environment.NewLine;
                            return -1;
                        }  
                    }
                    else
                    {
                        processmessage += "Settings document has incorrect root element (" + XHPRCMSDoc.Root.Name.LocalName + ")" + Environment.NewLine;
                        return -1;
                    }
                }
                else
                {
                    processmessage += "Root node in settings document could not be found" + Environment.NewLine;
                    return -1;
                }                
            }
            else
            {
                processmessage += "No settings document loaded" + Environment.NewLine;
                return -1;
            }
        }

        /// <summary>
        /// Schema set for the settings document: the XML signature schema, the calculation module
        /// schema and the 2.0 common definitions.
        /// </summary>
        XmlSchemaSet BRINEZASchemaSet;
        /// <summary>
        /// Builds every schema set from embedded resource strings, so validation never reads schema
        /// files from disk.
        /// </summary>
        void SetupValidationSchemas()
        {
            BRINEZASchemaSet = new XmlSchemaSet();
            // A null resolver keeps include and import references from being fetched from outside
            // these resources.
            BRINEZASchemaSet.XmlResolver = null;

            TextReader tr = new StringReader(BRINEZA.Properties.Resources.xmldsig_core_schema);
            XmlReaderSettings xs = new XmlReaderSettings();
            xs.XmlResolver = null;            
            // DTD processing is allowed for the signature schema text read through this reader.
            xs.ProhibitDtd = false;
            XmlReader xr = XmlReader.Create(tr, xs);
            // The empty handler discards the events reported while each schema is read.
            XmlSchema xsc = XmlSchema.Read(xr, (_, __) => { });
            BRINEZASchemaSet.Add(xsc);

            // Read directly from the text, without the DTD-enabled reader settings.
            tr =  new StringReader(BRINEZA.Properties.Resources.HPRCalculationModule);
            xsc = XmlSchema.Read(tr,(_, __) => { });
            BRINEZASchemaSet.Add(xsc);

            tr = new StringReader(BRINEZA.Properties.Resources.StanForD2010CommonDefinitions_V2p0);
            xsc = XmlSchema.Read(tr, (_, __) => { });
            BRINEZASchemaSet.Add(xsc);

            //Create SchemaSet for HPR messages 2p0
            HPR2p0SchemaSet = new XmlSchemaSet();
            // Each report version has its own set with its HarvestedProduction schema and the
            // common definitions of the same version.
            tr = new StringReader(BRINEZA.Properties.Resources.HarvestedProduction_V2p0);
            xsc = XmlSchema.Read(tr, (_, __) => { });
            HPR2p0SchemaSet.Add(xsc);

            tr = new StringReader(BRINEZA.Properties.Resources.StanForD2010CommonDefinitions_V2p0);
            xsc = XmlSchema.Read(tr, (_, __) => { });
            HPR2p0SchemaSet.Add(xsc);

            //Create SchemaSet for HPR messages 2p1
            HPR2p1SchemaSet = new XmlSchemaSet();
            tr = new StringReader(BRINEZA.Properties.Resources.HarvestedProduction_V2p1);
            xsc = XmlSchema.Read(tr, (_, __) => { });
            HPR2p1SchemaSet.Add(xsc);

            tr = new StringReader(BRINEZA.Properties.Resources.StanForD2010CommonDefinitions_V2p1);
            xsc = XmlSchema.Read(tr, (_, __) => { });
            HPR2p1SchemaSet.Add(xsc);

            //Create SchemaSet for HPR messages 3p0
            HPR3p0SchemaSet = new XmlSchemaSet();
            tr = new StringReader(BRINEZA.Properties.Resources.HarvestedProduction_V3p0);
            xsc = XmlSchema.Read(tr, (_, __) => { });
            HPR3p0SchemaSet.Add(xsc);

            tr = new StringReader(BRINEZA.Properties.Resources.StanForD2010CommonDefinitions_V3p0);
            xsc = XmlSchema.Read(tr, (_, __) => { });
            HPR3p0SchemaSet.Add(xsc);

            //Create SchemaSet for HPR messages 3p1
            HPR3p1SchemaSet = new XmlSchemaSet();
            tr = new StringReader(BRINEZA.Properties.Resources.HarvestedProduction_V3p1);
            xsc = XmlSchema.Read(tr, (_, __) => { });
            HPR3p1SchemaSet.Add(xsc);

            tr = new StringReader(BRINEZA.Properties.Resources.StanForD2010CommonDefinitions_V3p1);
            xsc = XmlSchema.Read(tr, (_, __) => { });
            HPR3p1SchemaSet.Add(xsc);

            //Create SchemaSet for HPR messages 3p2
            HPR3p2SchemaSet = new XmlSchemaSet();
            tr = new StringReader(BRINEZA.Properties.Resources.HarvestedProduction_V3p2);
            xsc = XmlSchema.Read(tr, (_, __) => { });
            HPR3p2SchemaSet.Add(xsc);

            tr = new StringReader(BRINEZA.Properties.Resources.StanForD2010CommonDefinitions_V3p2);
            xsc = XmlSchema.Read(tr, (_, __) => { });
            HPR3p2SchemaSet.Add(xsc);

            //Create SchemaSet for HPR messages 3p3
            HPR3p3SchemaSet = new XmlSchemaSet();
            tr = new StringReader(BRINEZA.Properties.Resources.HarvestedProduction_V3p3);
            xsc = XmlSchema.Read(tr, (_, __) => { });
            HPR3p3SchemaSet.Add(xsc);

            tr = new StringReader(BRINEZA.Properties.Resources.StanForD2010CommonDefinitions_V3p3);
            xsc = XmlSchema.Read(tr, (_, __) => { });
            HPR3p3SchemaSet.Add(xsc);

        }

        /// <summary>
        /// One schema set per accepted version attribute: 2.0, 2.1, 3.0, 3.1, 3.2 and 3.3. All are
        /// filled by SetupValidationSchemas in the constructor.
        /// </summary>
        XmlSchemaSet HPR2p0SchemaSet;
        XmlSchemaSet HPR2p1SchemaSet;
        XmlSchemaSet HPR3p0SchemaSet;
        XmlSchemaSet HPR3p1SchemaSet;
        XmlSchemaSet HPR3p2SchemaSet;
        XmlSchemaSet HPR3p3SchemaSet;

        /// <summary>
        /// Validates the settings document against BRINEZASchemaSet and stores the outcome in
        /// XHPRCMSDocIsValid. Each schema error is appended to processmessage; the handler keeps
        /// Validate from throwing.
        /// </summary>
        private bool ValidateSettings()
        {
            bool wasvalid = true;
            if (XHPRCMSDoc != null)
            {
                // The root namespace must be a target namespace of the 2.0 report schema set
                // before schema validation runs.
                if (HPR2p0SchemaSet.Contains(XHPRCMSDoc.Root.Name.Namespace.ToString()))
                {
                    // Every reported error clears wasvalid, so a single error fails the document.
                    XHPRCMSDoc.Validate(BRINEZASchemaSet, (o, e) =>
                    {
                        processmessage += e.Message + Environment.NewLine;
                        wasvalid = false;
                    });
                }
                else
                {
                    processmessage += "BRINEZA settings document has illegal namespace" + Environment.NewLine;
                    wasvalid = false;
                }
            }
            else
                wasvalid = false;

            // The flag is stored on both outcomes, so a failed check also marks the document
            // invalid.
            XHPRCMSDocIsValid = wasvalid;
            return wasvalid;
        }

        /// <summary>
        /// Validates the report against the schema set chosen by its version attribute and stores
        /// the outcome in XHPRDocIsValid, appending each schema error to processmessage.
        /// </summary>
        private bool ValidateHPRMessage()
        {
            bool wasvalid = true;
            if (XHPRDoc != null)
            {
                // The namespace test uses the 2.0 set for every version.
                if (HPR2p0SchemaSet.Contains(XHPRDoc.Root.Name.Namespace.ToString()))
                {
                    // The version attribute picks the schema set; a root without it throws here.
                    string version = XHPRDoc.Root.Attribute("version").Value;
                    switch (version)
                    {
                        case "2.0":
                            XHPRDoc.Validate(HPR2p0SchemaSet, (o, e) =>
                            {
                                processmessage += e.Message + Environment.NewLine;
                                wasvalid = false;
                            });
                            break;
                        case "2.1":
                            XHPRDoc.Validate(HPR2p1SchemaSet, (o, e) =>
                            {
                                processmessage += e.Message + Environment.NewLine;
                                wasvalid = false;
                            });
                            break;
                        case "3.0":
                            XHPRDoc.Validate(HPR3p0SchemaSet, (o, e) =>
                            {
                                processmessage += e.Message + Environment.NewLine;
                                wasvalid = false;
                            });
                            break;
                        case "3.1":
                            XHPRDoc.Validate(HPR3p1SchemaSet, (o, e) =>
                            {
                                processmessage += e.Message + Environment.NewLine;
                                wasvalid = false;
                            });
                            break;
                        case "3.2":
                            XHPRDoc.Validate(HPR3p2SchemaSet, (o, e) =>
                            {
                                processmessage += e.Message + Environment.NewLine;
                                wasvalid = false;
                            });
                            break;
                        case "3.3":
                            XHPRDoc.Validate(HPR3p3SchemaSet, (o, e) =>
                            {
                                processmessage += e.Message + Environment.NewLine;
                                wasvalid = false;
                            });
                            break;
                        // A version outside the listed ones fails without a message.
                        default:
                            wasvalid = false;
                            break;
                    }
                }
                else
                {
                    processmessage += "HPR message has illegal namespace" + Environment.NewLine;
                    wasvalid = false;
                }
            }
            else
                wasvalid = false;

            // Stored on both outcomes, so a failed validation is not skipped on the next Process
            // call.
            XHPRDocIsValid = wasvalid;
            return wasvalid;
        }

        /// <summary>
        /// Returns a copy of stem1 whose SingleTreeProcessedStem also holds stem2's Log elements,
        /// appended after its last node. Neither input is changed; adding elements that already
        /// have a parent adds copies.
        /// </summary>
        private XElement JoinStems(XElement stem1, XElement stem2)
        {
            XNamespace ns = stem1.Name.Namespace;
            // Deep copy, so the report's own stem1 element keeps its original logs.
            XElement joinedstem = new XElement(stem1);
            if (stem1.Element(ns + "SingleTreeProcessedStem") != null & stem1.Element(ns + "SingleTreeProcessedStem") != null)
            {
                joinedstem.Element(ns + "SingleTreeProcessedStem").LastNode.AddAfterSelf(stem2.Element(ns + "SingleTreeProcessedStem").Elements(ns + "Log"));
            }
            return joinedstem;
        }

        /// <summary>
        /// StringWriter that reports UTF-8, so an XDocument saved through it declares utf-8 while
        /// the text stays a .NET string.
        /// </summary>
        private class StringWriterWithEncoding : StringWriter
        {
            private Encoding mEncoding;

            public StringWriterWithEncoding()
            {
                // No byte-order mark, matching the file writers.
                mEncoding = new UTF8Encoding(false);
            }

            public override Encoding Encoding
            {
                get { return mEncoding; }
            }
        }

        /// <summary>
        /// Settings of one species group taken from the matching BRINEZASpeciesGroup: biomass
        /// functions, harvest share, moisture, density, heat value and a link to stem default
        /// values.
        /// </summary>
        class SpeciesGroupClass
        {
            /// <summary>
            /// Orders biomass functions by fromdiameter; it is used to sort the function lists
            /// after loading.
            /// </summary>
            public int Compare(BMF x, BMF y)
            {
                return x.fromdiameter.CompareTo(y.fromdiameter);
            }

            public int SpeciesGroupKey;
            /// <summary>
            /// Share of residues reported for the Haulable subsets; GetRequestedResult multiplies
            /// the residue fractions by it.
            /// </summary>
            public double HarvestingPrognose;
            /// <summary>
            /// Solid fraction of a chip volume. Solid volume is divided by it, so 0.4 turns 0.025
            /// into 0.0625.
            /// </summary>
            public double ChipSVF;
            /// <summary>
            /// Breast height for this group, taken from DBHHeight. Values outside 100–150 are
            /// replaced by 120.
            /// </summary>
            public int DBHHeight;
            /// <summary>
            /// 1, 2 or 3 derived from the first listed function name; 0 when no name matched.
            /// </summary>
            public int Species;
            /// <summary>
            /// Index into StemValuesList; -1 means no StemDefaultValues entry is linked.
            /// </summary>
            public int StemValuesListIndex = - 1;
            /// <summary>
            /// True once the group matched a BRINEZASpeciesGroup. PrepareResults only computes
            /// results for such groups.
            /// </summary>
            public bool HPRCMSGDefined = false;
            /// <summary>
            /// Both lists are sorted by fromdiameter, which ApplyBiomassFunctions needs to pick a
            /// function by DBH.
            /// </summary>
            public List<BMF> StemFunctions = new List<BMF>();
            public List<BMF> StumpFunctions = new List<BMF>();

            /// <summary>
            /// Not read in the code shown here.
            /// </summary>
            public int DiameterTopPosition = 0;
            
            /// <summary>
            /// Moisture content in percent of fresh weight per fraction: 50 means half the fresh
            /// weight is water.
            /// </summary>
            public double MCNeedle;
            public double MCBranch;
            public double MCTopStem;
            public double MCStem;
            public double MCStump;
            public double MCRoot;

            /// <summary>
            /// Dry density per fraction. Dry mass divided by it gives solid volume, so 10 kgDM at
            /// 400 gives 0.025.
            /// </summary>
            public double DDNeedle;
            public double DDBranch;
            public double DDTopStem;
            public double DDStem;
            public double DDStump;
            public double DDRoot;

            /// <summary>
            /// Heat value per unit of dry mass. Dry mass times this, divided by 3.6, gives the kWh
            /// results.
            /// </summary>
            public double HVNeedle;
            public double HVBranch;
            public double HVTopStem;
            public double HVStem;
            public double HVStump;
            public double HVRoot;
        }

        /// <summary>
        /// One configured biomass function: its name, the DBH from which it applies, and a
        /// multiplier for its result.
        /// </summary>
        class BMF
        {
            public string function = "None";
            public int fromdiameter = 0;
            /// <summary>
            /// Multiplies the function result; 1 leaves it unchanged.
            /// </summary>
            public double factor = 1;
        }

        /// <summary>
        /// One requested output, read from the settings' ResultRequest element and turned into an
        /// XML element per stem.
        /// </summary>
        class ResultRequest
        {
            /// <summary>
            /// Names must match the settings text exactly, since they are read with Enum.Parse.
            /// </summary>
            public enum StemSubset
            {
                Harvested = 0,
                Haulable = 1,
                Harvested_BioEnergyAdapted = 2,
                Haulable_BioEnergyAdapted = 3
            }
            /// <summary>
            /// "StemBiomass", "StumpBiomass" or "StemInfo", which selects the branch in
            /// GetRequestedResult and GetUnit.
            /// </summary>
            public string rrtype = "";
            /// <summary>
            /// For StemInfo this is the element name written for the stem, such as "TreeHeight".
            /// </summary>
            public string title = "Result";
            public string unit = "";
            /// <summary>
            /// Quantity text such as "Dry weight" or "Chip volume", matched literally in
            /// GetRequestedResult and GetUnit.
            /// </summary>
            public string quantity = "None";
            public StemSubset stemsubset = StemSubset.Harvested;
            /// <summary>
            /// Flags selecting which fractions are summed into a StemBiomass result.
            /// </summary>
            public bool needles = true;
            public bool branches = true;
            public bool topabove50 = true;
            public bool stemresiduebelow50 = true;
            public bool includedproducts = true;

            /// <summary>
            /// Flags selecting the stump core and roots for a StumpBiomass result.
            /// </summary>
            public bool stumpcore = true;
            public bool roots = true;
        }

        /// <summary>
        /// State for one ObjectDefinition: its stems' position summary, the chosen settings item,
        /// species groups, stem default values and result requests. Process calls AddStem,
        /// FindSettingsItem, PrepareSettings, PrepareStemClass, StemValuesOptimization,
        /// StemValuesOptimizationFinish, CopySettings and PrepareResults in that order.
        /// </summary>
        class ObjectDefinitionClass : ForestFunctions
        {
            //--------------------------------------------
            //Internal classes
            class StemValuesEntry
            {
                /// <summary>
                /// Never keeps the configured defaults. Always and Auto learn class means, and Auto
                /// applies them only when the object has stems that need estimating.
                /// </summary>
                public enum OptimizationEnum
                {
                    Never,
                    Always,
                    Auto
                }
                /// <summary>
                /// Values for one DBH class starting at DBHClassLowerLimit. Sorting by that limit
                /// keeps the default and optimized lists in the same order.
                /// </summary>
                public class StemValues : IComparable
                {
                    public int CompareTo(object obj)
                    {
                        var ssv = obj as StemValues;
                        if (ssv != null)
                            return DBHClassLowerLimit.CompareTo(ssv.DBHClassLowerLimit);

                        else
                            throw new ArgumentException("Not a StemValues object");
                    }

                    public int DBHClassLowerLimit = 0;
                    /// <summary>
                    /// Number of stems averaged into this class; the configured defaults start at
                    /// 0.
                    /// </summary>
                    public int SampleCount;
                    public double TreeHeight;
                    public double HeightLastCut;
                    public double DiameterLastCut;
                    public double VolumeOBLastCut;
                    public double VolumeUBLastCut;
                    /// <summary>
                    /// Samples that gave no usable taper. The taper mean divides by SampleCount
                    /// minus this count.
                    /// </summary>
                    public int CountMissingRefDiam = 0;
                    /// <summary>
                    /// Change in diameter per unit of height between the reference diameter and
                    /// breast height. The setting's Taper is divided by 100, so 20 gives 0.2.
                    /// </summary>
                    public double Taper = 0.2;
                }

                /// <summary>
                /// Id that BRINEZASpeciesGroup elements use to link to this entry.
                /// </summary>
                public string StemDefaultsID;
                /// <summary>
                /// Set when a species group links to this entry; CopySettings writes only used
                /// entries back.
                /// </summary>
                public bool Used = false;
                public OptimizationEnum Optimization = OptimizationEnum.Auto;
                /// <summary>
                /// One entry per DBHClassDefaults element, sorted by lower limit.
                /// </summary>
                public List<StemValues> StemDefaultValues = new List<StemValues>();
                /// <summary>
                /// Parallel to StemDefaultValues by index, or empty when Optimization is Never.
                /// </summary>
                public List<StemValues> StemOptimizedValues = new List<StemValues>();
            }
            /// <summary>
            /// Counts how often each stem bunch key occurs, in parallel lists where value[i] is the
            /// count for key[i].
            /// </summary>
            class BunchKeyClass
            {
                List<int> key = new List<int>();
                List<int> value = new List<int>();

                /// <summary>
                /// Each call adds one occurrence: three stems with bunch key 5 leave a count of 3.
                /// </summary>
                public void AddKey(int Key)
                {
                    if (key.Contains(Key))
                    {
                        int i = key.IndexOf(Key);
                        value[i]++;
                    }
                    else
                    {
                        key.Add(Key);
                        value.Add(1);
                    }
                }

                /// <summary>
                /// Returns -1 for a key never added.
                /// </summary>
                public int GetValue(int Key)
                {
                    int i = key.IndexOf(Key);
                    if (i < 0)
                    {
                        return -1;
                    }
                    else
                    {
                        return value[i];
                    }
                }
            }
            /// <summary>
            /// A geographic restriction taken from one BRINEZASettingsItem. An item without
            /// restriction points is marked invalid and is never chosen by position.
            /// </summary>
            class GeographicalArea
            {
                /// <summary>
                /// One restriction point in degrees.
                /// </summary>
                class point
                {
                    public double Lat = 0;
                    public double Long = 0;
                }
                /// <summary>
                /// The settings item this area came from, returned when FindSettingsItem chooses
                /// it.
                /// </summary>
                private XElement si;
                public XElement SettingsItem { get { return si; } }
                /// <summary>
                /// False when the item has no GeographicalRestriction or no points.
                /// FindSettingsItem skips such items.
                /// </summary>
                public bool valid = true;
                /// <summary>
                /// Area in squared degrees: two points give the rectangle between them, three or
                /// more the polygon area from the cross products below, and one point gives 0.
                /// </summary>
                public double size = 0;
                /// <summary>
                /// latmax and longmin are compared by FindSettingsItem when matching items have no
                /// positive area.
                /// </summary>
                public double latmax = 0;
                public double longmin = 0;
                List<point> points = new List<point>();

                public GeographicalArea(XElement settingsitem)
                {
                    XNamespace ns = settingsitem.Name.Namespace;
                    si = settingsitem;

                    if (si.Element(ns + "GeographicalRestriction") != null)
                    {
                        // Points are kept in document order. Polygon edges join consecutive points
                        // and the last point to the first.
                        foreach (XElement elem in si.Element(ns + "GeographicalRestriction").Elements(ns + "RestrictionPoint"))
                        {
                            points.Add(new point());
                            // Parsed with the thread culture, which uses "." as decimal separator.
                            points.Last().Lat = double.Parse(elem.Element(ns + "Latitude").Value);
                            points.Last().Long = double.Parse(elem.Element(ns + "Longitude").Value);
                        }
                        if (points.Count > 0)
                        {

                            // With a single point these are its coordinates.
                            latmax = points[0].Lat;
                            longmin = points[0].Long;

                            if (points.Count >= 2)
                            {
                                foreach (point p in points)
                                {
                                    if (latmax == 0) latmax = points.Last().Lat;
                                    else if(latmax > points.Last().Lat) latmax = points.Last().Lat;
                                    if (longmin == 0) latmax = points.Last().Lat;
                                    else if (latmax > points.Last().Lat) latmax = points.Last().Lat;
                                }
                                if(points.Count == 2)
                                {
                                    // Two points are opposite corners: (60, 15) and (61, 17) give
                                    // |(-1) × (-2)| = 2.
                                    size = Math.Abs((points[0].Lat - points[1].Lat) * (points[0].Long - points[1].Long));
                                }
                                else
                                {
                                    // Fan of triangles from point 0. The sign follows the point
                                    // order: (0,0), (1,0), (0,1) in latitude and longitude give
                                    // 0.5 and the reverse order gives -0.5, which FindSettingsItem
                                    // does not count as positive area.
                                    int n = points.Count();
                                    for (int i = 1; i + 1 < n; i++)
                                    {
                                        double v1lat = points[i].Lat - points[0].Lat;
                                        double v1long = points[i].Long - points[0].Long;
                                        double v2lat = points[i + 1].Lat - points[0].Lat;
                                        double v2long = points[i + 1].Long - points[0].Long;
                                        double cross = (v1lat * v2long) - (v2lat * v1long);
                                        size = size + cross;
                                    }
                                    // The summed cross products are twice the area.
                                    size = size / 2;
                                }
                            }
                        }
                        else valid = false;
                    }
                    else valid = false;                  
                }

                /// <summary>
                /// One point marks everything at or south of its latitude and at or east of its
                /// longitude. Two points mark the rectangle between them, with upper bounds
                /// inclusive and lower bounds exclusive. Three or more points form a polygon.
                /// </summary>
                public bool IsInside(double latitude, double longitude)
                {
                    if (points.Count == 1)
                    {
                        // Point (62, 14): a position (61, 15) is inside and (63, 15) is not.
                        return (latitude <= points[0].Lat & longitude >= points[0].Long);
                    }
                    else if (points.Count == 2)
                    {
                        // Points (61, 17) and (60, 15): latitude 60.5 and longitude 16 is inside;
                        // latitude 60 is not, and latitude 61 is.
                        return ((latitude <= points[0].Lat & latitude > points[1].Lat | latitude <= points[1].Lat & latitude > points[0].Lat) & (longitude <= points[0].Long & longitude > points[1].Long | longitude <= points[1].Long & longitude > points[0].Long));
                    }
                    else if (points.Count >= 3)
                    {
                        int n = points.Count;
                        // prev starts at the last point, so the first edge closes the polygon.
                        int prev = n - 1;
                        bool inside = false;
                        for (int i = 0; i < points.Count; i++) //0-n, 1-0, 2-1 3-2
                        {
                            // Ray-casting test. Each edge from points[prev] to points[i] whose
                            // latitude span covers the point flips the result when the point lies
                            // west of the crossing. An odd count of crossings means inside.
                            if ((points[i].Lat <= latitude & latitude < points[prev].Lat) | (points[prev].Lat <= latitude & latitude < points[i].Lat))                    
                                if(longitude < (points[prev].Long - points[i].Long) * (latitude - points[i].Lat) / (points[prev].Lat - points[i].Lat) + points[i].Long)
                                {
                                    inside = !inside;
                                }
                            prev = i;
                        }
                        return inside;
                    }
                    // An area without points contains nothing.
                    return false;
                }
            }

            /// <summary>
            /// Mean position of the stems with usable coordinates, replaced by the default
            /// coordinate when fewer than 10 exist.
            /// </summary>
            private double meanlat;
            private double meanlong;
            /// <summary>
            /// Mean RT90 position. meanRT90X drives NKO in PrepareSettings.
            /// </summary>
            private double meanRT90X;
            private double meanRT90Y;
            /// <summary>
            /// Start value for the height passed to Convert_RT90; AddStem replaces it with the
            /// first converted stem's height.
            /// </summary>
            private double meanRT90H = 300;
            /// <summary>
            /// RT90 bounds of the object's stems, used to lay out the site-index grid.
            /// </summary>
            public double RT90Xmax;
            public double RT90Xmin;
            public double RT90Ymax;
            public double RT90Ymin;
            /// <summary>
            /// Set by latitude band in PrepareSettings and passed to the Marklund2 pine stump
            /// function.
            /// </summary>
            private double PineAge;
            /// <summary>
            /// Settings item chosen for this object. Its species groups, site index, chip fraction
            /// and included products are read from it.
            /// </summary>
            private XElement XSettingsItem;
            /// <summary>
            /// Copy of the chosen settings block, cut down to the chosen item. CopySettings writes
            /// it into the ObjectDefinition's extension.
            /// </summary>
            private XElement XHPRCMSettings;
            public XElement XMachine;
            public int ObjectKey = -1;
            /// <summary>
            /// Value passed to several Marklund functions, derived from the mean RT90 X coordinate.
            /// </summary>
            public double NKO = 70;
            /// <summary>
            /// Set when a function or result needs a site index; Process only sets site indexes for
            /// such objects.
            /// </summary>
            public bool SIneeded = false;
            /// <summary>
            /// True when any stem was felled rather than single-tree processed; Auto optimization
            /// depends on it.
            /// </summary>
            public bool NonSingleTreeProcessedStems = false;
            public int DefaultSI = 0;
            public bool SIPine = true;
            /// <summary>
            /// False only when a Fixed site index is configured.
            /// </summary>
            public bool EstimateSI = true;
            /// <summary>
            /// Number of stems whose coordinates were usable, which is the count in the running
            /// means.
            /// </summary>
            public int numofstems = 0;
            /// <summary>
            /// Stems without coordinates or outside the accepted range; a nonzero count switches
            /// site-index estimation to list chunks.
            /// </summary>
            public int stemswocoords = 0;
            /// <summary>
            /// Copied from the settings root by FindSettingsItem and written to BRINEZAVersion.
            /// </summary>
            private string schemaVersion = "not available";
            private List<SpeciesGroupClass> SpeciesGroups = new List<SpeciesGroupClass>();
            private List<ResultRequest> Results = new List<ResultRequest>();
            /// <summary>
            /// Product keys whose logs add their volume as dry mass to the stem's biomass.
            /// </summary>
            private List<int> IncludedProducts = new List<int>();
            private List<StemValuesEntry> StemValuesList = new List<StemValuesEntry>();
            /// <summary>
            /// Indices of this object's stems that were not single-tree processed;
            /// StemValuesOptimizationFinish gives them estimated values.
            /// </summary>
            private List<int> NonSingleTreeProcIndex = new List<int>();
            /// <summary>
            /// Bunch key counts filled by PrepareStemClass for multi-tree stems.
            /// </summary>
            private BunchKeyClass BunchKeyCount = new BunchKeyClass();

            //Metoder
            public XElement XObjectDefinition { set; get; }

            /// <summary>
            /// Returns null when no group with that key has been added.
            /// </summary>
            public SpeciesGroupClass GetSpeciesGroupClass(int SpeciesGroupKey)
            {
                int i = SpeciesGroups.FindIndex(p => p.SpeciesGroupKey == SpeciesGroupKey);
                if (i >= 0)
                    return SpeciesGroups[i];
                else
                    return null;
            }

            /// <summary>
            /// Adds one stem's position to the running means and bounds, and registers its species
            /// group if new.
            /// </summary>
            public void AddStem(XElement stem)
            {
                XNamespace ns = stem.Name.Namespace;
                XElement stemcoordinates = stem.Element(ns + "StemCoordinates");


                if (stemcoordinates != null)
                {
                    double latit = 0;
                    double longit = 0;
                    double RT90X = 0;
                    double RT90Y = 0;
                    double RT90H = meanRT90H;

                    latit = double.Parse(stemcoordinates.Element(ns + "Latitude").Value);
                    longit = double.Parse(stemcoordinates.Element(ns + "Longitude").Value);

                    // Only positions inside 55–71 N and 4.5–32 E are converted and averaged;
                    // others count as stems without coordinates.
                    if (latit >= 55 & latit <= 71 & longit >= 4.5 & longit <= 32)
                    {
                        // RT90H enters as the current mean height and comes back as this stem's
                        // converted height.
                        Convert_RT90(latit, longit, ref RT90X, ref RT90Y, ref RT90H);

                        // The first usable stem sets the means and bounds directly.
                        if (numofstems == 0)
                        {
                            meanlat = latit;
                            meanlong = longit;
                            meanRT90X = RT90X;
                            meanRT90Y = RT90Y;
                            meanRT90H = RT90H;
                            RT90Xmax = RT90X;
                            RT90Xmin = RT90X;
                            RT90Ymax = RT90Y;
                            RT90Ymin = RT90Y;
                        }
                        else
                        {
                            // Running mean: with 3 stems averaged at latitude 60.0, a fourth at
                            // 62.0 gives 60.0 × 3/4 + 62.0/4 = 60.5.
                            meanlat = (meanlat * (numofstems / (numofstems + 1d)) + latit / (numofstems + 1d));
                            meanlong = (meanlong * (numofstems / (numofstems + 1d)) + longit / (numofstems + 1d));
                            meanRT90X = meanRT90X * (numofstems / (numofstems + 1d)) + RT90X / (numofstems + 1d);
                            meanRT90Y = meanRT90Y * (numofstems / (numofstems + 1d)) + RT90Y / (numofstems + 1d);
                            meanRT90H = meanRT90H * (numofstems / (numofstems + 1d)) + RT90H / (numofstems + 1d);
                            // Bounds grow to include every converted stem.
                            if (RT90X > RT90Xmax) RT90Xmax = RT90X;
                            if (RT90X < RT90Xmin) RT90Xmin = RT90X;
                            if (RT90Y > RT90Ymax) RT90Ymax = RT90Y;
                            if (RT90Y < RT90Ymin) RT90Ymin = RT90Y;
                        }
                        numofstems++;
                    }
                    else
                    {
                        stemswocoords++; //Detta kan vara för att workunit sparas som cm
                    }
                }
                else
                {
                    // A stem without StemCoordinates also switches site index to the chunk method.
                    stemswocoords++;
                }

                //Add to species group listan if not allready there.
                // The species group must parse as an int. Each new key adds one SpeciesGroupClass,
                // so the groups appear in order of first use.
                int speciesgroupkey = int.Parse(stem.Element(ns + "SpeciesGroupKey").Value);
                //search for species group key
                SpeciesGroupClass SGC = GetSpeciesGroupClass(speciesgroupkey);

                //if SGC is null then add it
                if (SGC == null)
                {
                    // Groups are added in order of first appearance; the key is set right after
                    // creation.
                    SpeciesGroups.Add(new SpeciesGroupClass());
                    SpeciesGroups.Last().SpeciesGroupKey = speciesgroupkey;
                }
            }

            /// <summary>
            /// Selects the BRINEZASettings block, by UseBRINEZASettingsID when given or else the first
            /// block. Within it, the settings item is chosen by the object's mean position. It
            /// keeps private copies of both, with the block reduced to the one chosen item. Returns
            /// false when there are no settings items.
            /// </summary>
            public bool FindSettingsItem(XDocument XHPRCMSDoc)
            {
                //Funktionen hittar rätt settingsitem
                //och anger referens till settingsitemet i XSettingsItem
                //i processmetoden.
                string settingsid = "";
                // Index of the BRINEZASettings block in use; 0 is the first block.
                int settingsindex = 0;
                int index = 0;
                int numberofitems = 0;
                XNamespace ns = XHPRCMSDoc.Root.Name.Namespace;
                // A root without schemaVersion throws here. The value is later written to the
                // BRINEZAVersion export.
                schemaVersion = XHPRCMSDoc.Root.Attribute("schemaVersion").Value;


                if (XHPRCMSDoc.Root != null)
                {
                    if(XHPRCMSDoc.Root.Elements(ns + "BRINEZASettings").Count() > 0)
                        if (XHPRCMSDoc.Root.Element(ns + "BRINEZASettings").Elements(ns + "BRINEZASettingsItem").Count() > 0)
                        {
                            // The object's own extension may name the settings block to use.
                            if (XObjectDefinition != null)
                            {
                                XNamespace objns = XObjectDefinition.Name.Namespace;
                                if (XObjectDefinition.Element(objns + "Extension") != null)
                                    if (XObjectDefinition.Element(objns + "Extension").Element(objns + "BRINEZA") != null)
                                        if (XObjectDefinition.Element(objns + "Extension").Element(objns + "BRINEZA").Element(objns + "UseBRINEZASettingsID") != null)
                                        {
                                            settingsid = XObjectDefinition.Element(objns + "Extension").Element(objns + "BRINEZA").Element(objns + "UseBRINEZASettingsID").Value;
                                        }
                            }
                            // An ID that matches no block leaves settingsindex at 0, so the first
                            // block is used without an error.
                            if (settingsid != "")
                            {
                                // Blocks are compared in document order and the first match wins.
                                index = 0;
                                foreach (XElement BRINEZASettingsElement in XHPRCMSDoc.Root.Elements(ns + "BRINEZASettings"))
                                {
                                    if (settingsid == BRINEZASettingsElement.Element(ns + "BRINEZASettingsID").Value)
                                    {
                                        settingsindex = index;
                                        break;
                                    }
                                    index++;
                                }
                            }
                            // Number of items in the chosen block; item 0 is the default.
                            numberofitems = XHPRCMSDoc.Root.Elements(ns + "BRINEZASettings").ElementAt(settingsindex).Elements(ns + "BRINEZASettingsItem").Count();

                            // The first item is the starting choice and stays chosen when no
                            // restricted item contains the position.
                            XSettingsItem = new XElement(XHPRCMSDoc.Root.Elements(ns + "BRINEZASettings").ElementAt(settingsindex).Element(ns + "BRINEZASettingsItem"));
                            // Deep copy, so the items can be removed below without changing the
                            // loaded settings document.
                            XHPRCMSettings = new XElement(XHPRCMSDoc.Root.Elements(ns + "BRINEZASettings").ElementAt(settingsindex));

                            // PreviousValue is the area of the current best positive-area match; 0
                            // means none yet.
                            double PreviousValue = 0;
                            double PreviousLat = 0;
                            double PreviousLong = 0;
                            bool useexactdefaultvalues = false;

                            // Fewer than 10 converted stems, or a zero mean, lets the block's
                            // DefaultCoordinate stand in for the position. This also recomputes
                            // the RT90 means used later for NKO.
                            if (meanlat == 0 | meanlong == 0 | numofstems < 10)
                            {
                                meanlat = double.Parse(XHPRCMSDoc.Root.Elements(ns + "BRINEZASettings").ElementAt(settingsindex).Element(ns + "DefaultCoordinate").Element(ns + "Latitude").Value);
                                meanlong = double.Parse(XHPRCMSDoc.Root.Elements(ns + "BRINEZASettings").ElementAt(settingsindex).Element(ns + "DefaultCoordinate").Element(ns + "Longitude").Value);
                                // If DefaultCoordinate is also zero, 63 N and 16 E are used and
                                // the position search is skipped, so the first item is kept.
                                if (meanlat == 0 | meanlong == 0)
                                {
                                    if (meanlat == 0)
                                        meanlat = 63;
                                    if (meanlong == 0)
                                        meanlong = 16;
                                    useexactdefaultvalues = true;
                                }
                                //Convert values and put them on meanRT90H, enough to wait with
                                Convert_RT90(meanlat, meanlong, ref meanRT90X, ref meanRT90Y, ref meanRT90H);
                            }
                            if (!useexactdefaultvalues)
                            {
                                // Item 0 is the default and is never tested by position.
                                for (int j = 1; j < numberofitems; j++) //Loop igenom sä många settings finns, utan 0-an
                                {
                                    // Items without restriction points are marked invalid and
                                    // skipped by the test below.
                                    GeographicalArea ga = new GeographicalArea(XHPRCMSDoc.Root.Elements(ns + "BRINEZASettings").ElementAt(settingsindex).Elements(ns + "BRINEZASettingsItem").ElementAt(j));

                                    if (ga.valid && ga.IsInside(meanlat, meanlong))
                                    {
                                        // Among matching items with a positive area, the
                                        // smallest wins. PreviousValue records its area.
                                        if (ga.size > 0)
                                        {
                                            // Example: areas of 4.0 and 1.5 both containing the
                                            // position end with the 1.5 item.
                                            if (PreviousValue == 0 | ga.size < PreviousValue)
                                            {
                                                PreviousValue = ga.size;
                                                PreviousLat = ga.latmax;
                                                PreviousLong = ga.longmin;
                                                XSettingsItem = ga.SettingsItem;
                                            }
                                        }
                                        else if (PreviousValue == 0 & ((PreviousLat == 0 | ga.latmax < PreviousLat)))
                                        {
                                            // Items with zero area, such as one-point items, are
                                            // only taken while no positive-area item has matched.
                                            // The smaller latmax wins, and longmin is compared
                                            // when latmax did not decide.
                                            PreviousLat = ga.latmax;
                                            PreviousLong = ga.longmin;
                                            XSettingsItem = ga.SettingsItem;
                                        }
                                        else if (PreviousValue == 0 & ((PreviousLong == 0 | ga.longmin < PreviousLong)))
                                        {
                                            PreviousLat = ga.latmax;
                                            PreviousLong = ga.longmin;
                                            XSettingsItem = ga.SettingsItem;
                                        }
                                    }
                                }
                            }
                            //Remove all BRINEZASettingsItems from settings and add the one to use
                            while (XHPRCMSettings.Element(ns + "BRINEZASettingsItem") != null)
                                XHPRCMSettings.Element(ns + "BRINEZASettingsItem").Remove();
                            // The chosen item is placed before StemDefaultValues, or else before
                            // ResultRequest, or else at the end, so it sits ahead of those
                            // sections.
                            if (XHPRCMSettings.Element(ns + "StemDefaultValues") != null)
                                XHPRCMSettings.Element(ns + "StemDefaultValues").AddBeforeSelf(XSettingsItem);
                            else if (XHPRCMSettings.Element(ns + "ResultRequest") != null)
                                XHPRCMSettings.Element(ns + "ResultRequest").AddBeforeSelf(XSettingsItem);
                            else
                                XHPRCMSettings.LastNode.AddAfterSelf(XSettingsItem); //If no previous defaultvalues or resultrequests in settings, then add the element after !
                        
                            // Returns true whenever the block has at least one item, whichever
                            // item was chosen.
                            return true;
                        }
                        else return false;
                    else return false;
                }
                else return false;
            }

            /// <summary>
            /// Reads the chosen item and block into fields: site index defaults, position-based
            /// factors, stem default values, per-group functions and material values, result
            /// requests and included products. Returns false only when no item was chosen.
            /// </summary>
            public bool PrepareSettings()
            {
                string tempstr = "";
                XNamespace ns = XObjectDefinition.Name.Namespace;

                // Species group definitions are siblings of the ObjectDefinition within the
                // Machine.
                IEnumerable<XElement> SpeciesGroupDefinitions = XObjectDefinition.Parent.Elements(ns + "SpeciesGroupDefinition");
                bool siisnull = false;

                if (XSettingsItem != null)
                {
                    //Extract site index info from XSettingsItem and put in SiteIndex
                    //Fixed SI
                    if (XSettingsItem.Element(ns + "SiteIndex") != null && XSettingsItem.Element(ns + "SiteIndex").Nodes().Count() > 0)
                    {
                        tempstr = "";
                        if (XSettingsItem.Element(ns + "SiteIndex").Element(ns + "Fixed") != null)
                        {
                            // A leading G or T sets the species flag and the rest is the number:
                            // "G24" gives spruce flag false and site index 24.
                            tempstr = XSettingsItem.Element(ns + "SiteIndex").Element(ns + "Fixed").Value;
                            char[] ch = tempstr.ToCharArray();
                            if (ch[0] == 'g' || ch[0] == 'G')
                                SIPine = false;
                            if (ch[0] == 't' || ch[0] == 'T')
                                SIPine = true;
                            // Without a leading letter the whole text is the number, and SIPine
                            // keeps its current value.
                            if ((ch[0] == 'g' | ch[0] == 'G' | ch[0] == 't' | ch[0] == 'T') & ch.Length > 1)
                            {
                                tempstr = "";
                                for (int g = 1; g < ch.Length; g++)
                                    tempstr += ch[g].ToString();
                            }
                            // Decimals are rounded: "T22.6" gives 23.
                            DefaultSI = (int)Math.Round(double.Parse(tempstr));
                            // A fixed index turns estimation off, so Process assigns it unchanged.
                            EstimateSI = false;
                        }
                        else if (XSettingsItem.Element(ns + "SiteIndex").Element(ns + "EstimationDefault") != null)
                        {
                            // Same format as Fixed, but the value is only the default that
                            // estimation may override.
                            tempstr = XSettingsItem.Element(ns + "SiteIndex").Element(ns + "EstimationDefault").Value;
                            char[] ch = tempstr.ToCharArray();
                            if (ch[0] == 'g' || ch[0] == 'G')
                                SIPine = false;
                            if (ch[0] == 't' || ch[0] == 'T')
                                SIPine = true;
                            if ((ch[0] == 'g' | ch[0] == 'G' | ch[0] == 't' | ch[0] == 'T') & ch.Length > 1)
                            {
                                tempstr = "";
                                for (int g = 1; g < ch.Length; g++)
                                    tempstr += ch[g].ToString();
                            }
                            DefaultSI = (int)Math.Round(double.Parse(tempstr));
                            EstimateSI = true;
                        }
                    }
                    else
                        siisnull = true;

                    // Without a SiteIndex the default depends on latitude: above 62.2 gives 20,
                    // above 59.5 gives 25, otherwise 30, with the spruce flag and estimation on.
                    if (siisnull)
                    {
                        //måste ha något värde för att det inte ska ställa till det i sindexestimeringen. Speciellt eftersom HPRCMS används till vissa applikationer där sindex
                        //inte finns med från början.
                        if (meanlat > 62.2)
                            DefaultSI = 20;
                        else if (meanlat > 59.5)
                            DefaultSI = 25;
                        else
                            DefaultSI = 30;
                        SIPine = false;
                        EstimateSI = true;
                    }


                    // Example: a mean RT90 X of 6900000 gives NKO 69.
                    NKO = meanRT90X / 100000;
                    // 80 at 59.5 or below, 95 up to 62.2, and 110 above that.
                    if (meanlat <= 59.5)
                        PineAge = 80;
                    else if (meanlat > 59.5 && meanlat <= 62.2)
                        PineAge = 95;
                    else if (meanlat > 62.2)
                        PineAge = 110;

                    //Extract BRINEZASettings from XHPRCMSettings and put them a StemValuesList

                    foreach (XElement StemDefaultValues in XHPRCMSettings.Elements(ns + "StemDefaultValues"))
                    {
                        StemValuesEntry TempSVE = new StemValuesEntry();

                        TempSVE.StemDefaultsID = StemDefaultValues.Element(ns + "StemDefaultsID").Value;
                        // Enum.Parse is case-sensitive, so the text must be exactly Never, Always
                        // or Auto.
                        TempSVE.Optimization = (StemValuesEntry.OptimizationEnum)Enum.Parse(typeof(StemValuesEntry.OptimizationEnum), StemDefaultValues.Element(ns + "Optimization").Value);

                        foreach (XElement DBHClassDefaults in StemDefaultValues.Elements(ns + "DBHClassDefaults"))
                        {
                            StemValuesEntry.StemValues TempSV = new StemValuesEntry.StemValues();

                            TempSV.DBHClassLowerLimit = int.Parse(DBHClassDefaults.Element(ns + "DBHClassLowerLimit").Value);
                            // TreeHeight, HeightLastCut and DiameterLastCut must be whole numbers;
                            // the two volumes may have decimals.
                            TempSV.TreeHeight = int.Parse(DBHClassDefaults.Element(ns + "TreeHeight").Value);
                            TempSV.HeightLastCut = int.Parse(DBHClassDefaults.Element(ns + "HeightLastCut").Value);
                            TempSV.DiameterLastCut = int.Parse(DBHClassDefaults.Element(ns + "DiameterLastCut").Value);
                            TempSV.VolumeOBLastCut = double.Parse(DBHClassDefaults.Element(ns + "VolumeOBLastCut").Value);
                            TempSV.VolumeUBLastCut = double.Parse(DBHClassDefaults.Element(ns + "VolumeUBLastCut").Value);
                            // Without a Taper element the class keeps 0.2.
                            if (DBHClassDefaults.Element(ns + "Taper") != null)
                                TempSV.Taper = double.Parse(DBHClassDefaults.Element(ns + "Taper").Value) / 100;
                            
                            TempSVE.StemDefaultValues.Add(TempSV);

                            // The optimized twin starts with zero values and the same lower limit,
                            // so the first learned stem sets its means outright.
                            if (TempSVE.Optimization != StemValuesEntry.OptimizationEnum.Never)
                            {
                                StemValuesEntry.StemValues TempSV2 = new StemValuesEntry.StemValues();
                                TempSV2.DBHClassLowerLimit = TempSV.DBHClassLowerLimit;
                                TempSVE.StemOptimizedValues.Add(TempSV2); //temporär
                            }    
                        }
                        // Both lists are sorted by the same limits, so index j means the same
                        // class in each.
                        TempSVE.StemDefaultValues.Sort();
                        TempSVE.StemOptimizedValues.Sort();

                        // StemValuesList keeps the document order of StemDefaultValues elements,
                        // which CopySettings relies on.
                        StemValuesList.Add(TempSVE);
                    }


                    // Runs for every species group met among the object's stems, including groups
                    // without settings.
                    foreach (SpeciesGroupClass SGC in SpeciesGroups)
                    {
                        //ChipVolume
                        if (XSettingsItem.Element(ns + "ChipSolidVolumeFraction") != null)
                        {
                            // Read from the item once per group, with 0.4 as the default.
                            SGC.ChipSVF = double.Parse(XSettingsItem.Element(ns + "ChipSolidVolumeFraction").Value);
                        }
                        else
                        {
                            SGC.ChipSVF = 0.4;
                        }



                        foreach (XElement SpGrpDef in SpeciesGroupDefinitions)
                        {
                            // Keys are compared as text.
                            if (SGC.SpeciesGroupKey.ToString() == SpGrpDef.Element(ns + "SpeciesGroupKey").Value)
                            {
                                //kolla om speciesgroup från StemList finns i brinezaSettingsItemet.

                                //Konfigurerbara speciesgroupidentiteten
                                tempstr = "";
                                // Chooses which element identifies the group. SpeciesGroupInfo
                                // falls back to SpeciesGroupVersion when empty, SpeciesGroupUserID
                                // uses SpeciesGroupVersion, and any other value leaves the
                                // identity empty.
                                string HPRCMSGDefinitionIdentityFormat = "SpeciesGroupInfo";
                                if (XHPRCMSettings.Element(ns + "PrimarySpeciesIdentityElement") != null)
                                {
                                    HPRCMSGDefinitionIdentityFormat = XHPRCMSettings.Element(ns + "PrimarySpeciesIdentityElement").Value;
                                }
                                if (HPRCMSGDefinitionIdentityFormat == "SpeciesGroupInfo")
                                {
                                    // SpeciesGroupInfo/SpeciesGroupVersion used as default
                                    if (SpGrpDef.Element(ns + "SpeciesGroupInfo") != null && SpGrpDef.Element(ns + "SpeciesGroupInfo").Value != "") tempstr = SpGrpDef.Element(ns + "SpeciesGroupInfo").Value;
                                    else if (SpGrpDef.Element(ns + "SpeciesGroupVersion") != null && SpGrpDef.Element(ns + "SpeciesGroupVersion").Value != "") tempstr = SpGrpDef.Element(ns + "SpeciesGroupVersion").Value;
                                }
                                else if (HPRCMSGDefinitionIdentityFormat == "SpeciesGroupUserID")
                                {
                                    tempstr = SpGrpDef.Element(ns + "SpeciesGroupVersion").Value;
                                }

                                foreach (XElement BRINEZASpeciesGroup in XSettingsItem.Elements(ns + "BRINEZASpeciesGroup"))
                                {
                                    // The identity must equal the BRINEZASpeciesGroup's
                                    // SpeciesGroupInfo exactly.
                                    if (tempstr == BRINEZASpeciesGroup.Element(ns + "SpeciesGroupInfo").Value)
                                    {
                                        SGC.HPRCMSGDefined = true;
                                        SGC.DBHHeight = int.Parse(SpGrpDef.Element(ns + "DBHHeight").Value);
                                        // Values outside 100–150 are replaced, so 90 becomes 120.
                                        if (SGC.DBHHeight < 100 | SGC.DBHHeight > 150)
                                        {
                                            SGC.DBHHeight = 120;
                                        }

                                        // Children are read in document order; only
                                        // BMFStemResidual and BMFStump are used.
                                        foreach (XElement BioMassFunctions in BRINEZASpeciesGroup.Element(ns + "BioMassFunctions").Elements())
                                        {
                                            if (BioMassFunctions.Name.LocalName == "BMFStemResidual")
                                            {
                                                //Set BMFStemResidual to be used
                                                SGC.StemFunctions.Add(new BMF());
                                                tempstr = BioMassFunctions.Element(ns + "Function").Value;
                                                SGC.StemFunctions.Last().function = tempstr;

                                                // This function needs site index, so Process sets it
                                                // for the object.
                                                if (tempstr == "Marklund2-Gran") SIneeded = true;

                                                // Without FromDiameter a function applies from 0;
                                                // without Factor it keeps 1.
                                                if (BioMassFunctions.Element(ns + "FromDiameter") != null && BioMassFunctions.Element(ns + "FromDiameter").Value != null)
                                                {
                                                    SGC.StemFunctions.Last().fromdiameter = int.Parse(BioMassFunctions.Element(ns + "FromDiameter").Value);
                                                }
                                                if (BioMassFunctions.Element(ns + "Factor") != null && BioMassFunctions.Element(ns + "Factor").Value != null)
                                                {
                                                    SGC.StemFunctions.Last().factor = double.Parse(BioMassFunctions.Element(ns + "Factor").Value);
                                                }
                                            }
                                            else if (BioMassFunctions.Name.LocalName == "BMFStump")
                                            {
                                                SGC.StumpFunctions.Add(new BMF());
                                                tempstr = BioMassFunctions.Element(ns + "Function").Value;
                                                SGC.StumpFunctions.Last().function = tempstr;
                                                // Both Marklund2 stump functions need site index.
                                                if (tempstr == "Marklund2-Tall" | tempstr == "Marklund2-Gran") SIneeded = true;

                                                if (BioMassFunctions.Element(ns + "FromDiameter") != null && BioMassFunctions.Element(ns + "FromDiameter").Value != null)
                                                {
                                                    SGC.StumpFunctions.Last().fromdiameter = int.Parse(BioMassFunctions.Element(ns + "FromDiameter").Value);
                                                }
                                                if (BioMassFunctions.Element(ns + "Factor") != null && BioMassFunctions.Element(ns + "Factor").Value != null)
                                                {
                                                    SGC.StumpFunctions.Last().factor = double.Parse(BioMassFunctions.Element(ns + "Factor").Value);
                                                }
                                            }
                                        }
                                        // The species comes from the first function in document
                                        // order, before sorting: "Marklund2-Gran" gives 2, and a
                                        // name with none of the words leaves 0.
                                        if (SGC.StemFunctions.Count > 0)
                                        {
                                            if (SGC.StemFunctions[0].function.Contains("Tall"))
                                                SGC.Species = 1;
                                            else if (SGC.StemFunctions[0].function.Contains("Gran"))
                                                SGC.Species = 2;
                                            else if (SGC.StemFunctions[0].function.Contains("Contorta"))
                                                SGC.Species = 2;
                                            else if (SGC.StemFunctions[0].function.Contains("Bjork"))
                                                SGC.Species = 3;
                                        }
                                        else if (SGC.StumpFunctions.Count > 0)
                                        {
                                            // Stump names are used only when no stem function is
                                            // listed.
                                            if (SGC.StumpFunctions[0].function.Contains("Tall"))
                                                SGC.Species = 1;
                                            else if (SGC.StumpFunctions[0].function.Contains("Gran"))
                                                SGC.Species = 2;
                                            else if (SGC.StumpFunctions[0].function.Contains("Bjork"))
                                                SGC.Species = 3;
                                        }

                                        //extract settings that is defined and put default values
                                        if (BRINEZASpeciesGroup.Element(ns + "HarvestingPrognose") != null)
                                        {
                                            // A configured HarvestingPrognose replaces the
                                            // latitude defaults.
                                            SGC.HarvestingPrognose = double.Parse(BRINEZASpeciesGroup.Element(ns + "HarvestingPrognose").Value);
                                        }
                                        else
                                        {
                                            //default värden
                                            if (meanlat > 62.2)
                                            {
                                                // Defaults by latitude and species: north of 62.2,
                                                // 0.7, 0.8 and 0.75; above 59.5, 0.7, 0.82 and 0.77;
                                                // otherwise 0.75, 0.85 and 0.8, for species 1, 2 and
                                                // others.
                                                if (SGC.Species == 1) SGC.HarvestingPrognose = 0.7;
                                                else if (SGC.Species == 2) SGC.HarvestingPrognose = 0.8;
                                                else if (SGC.Species == 3) SGC.HarvestingPrognose = 0.75;
                                                else SGC.HarvestingPrognose = 0.75;
                                            }
                                            else if (meanlat > 59.5)
                                            {
                                                if (SGC.Species == 1) SGC.HarvestingPrognose = 0.7;
                                                else if (SGC.Species == 2) SGC.HarvestingPrognose = 0.82;
                                                else if (SGC.Species == 3) SGC.HarvestingPrognose = 0.77;
                                                else SGC.HarvestingPrognose = 0.77;
                                            }
                                            else
                                            {
                                                if (SGC.Species == 1) SGC.HarvestingPrognose = 0.75;
                                                else if (SGC.Species == 2) SGC.HarvestingPrognose = 0.85;
                                                else if (SGC.Species == 3) SGC.HarvestingPrognose = 0.8;
                                                else SGC.HarvestingPrognose = 0.8;
                                            }
                                        }
                                        bool setdefault = false;
                                        // A MoistureContent element with neither Average nor
                                        // Detailed leaves the values unchanged and applies no
                                        // default.
                                        if (BRINEZASpeciesGroup.Element(ns + "MoistureContent") != null)
                                        {
                                            if (BRINEZASpeciesGroup.Element(ns + "MoistureContent").Element(ns + "Average") != null)
                                            {
                                                // Average applies one value to all six fractions.
                                                double average = double.Parse(BRINEZASpeciesGroup.Element(ns + "MoistureContent").Element(ns + "Average").Value);

                                                SGC.MCNeedle = average;
                                                SGC.MCBranch = average;
                                                SGC.MCTopStem = average;
                                                SGC.MCStem = average;
                                                SGC.MCStump = average;
                                                SGC.MCRoot = average;
                                            }
                                            else if (BRINEZASpeciesGroup.Element(ns + "MoistureContent").Element(ns + "Detailed") != null)
                                            {
                                                // Detailed needs all six fraction elements.
                                                XElement detailedelem = BRINEZASpeciesGroup.Element(ns + "MoistureContent").Element(ns + "Detailed");

                                                SGC.MCNeedle = double.Parse(detailedelem.Element(ns + "Needle").Value);
                                                SGC.MCBranch = double.Parse(detailedelem.Element(ns + "Branch").Value);
                                                SGC.MCTopStem = double.Parse(detailedelem.Element(ns + "TopStem").Value);
                                                SGC.MCStem = double.Parse(detailedelem.Element(ns + "Stem").Value);
                                                SGC.MCStump = double.Parse(detailedelem.Element(ns + "Stump").Value);
                                                SGC.MCRoot = double.Parse(detailedelem.Element(ns + "Root").Value);
                                            }
                                        }
                                        else
                                        {
                                            setdefault = true;
                                        }
                                        if (setdefault)
                                        {
                                            // Without MoistureContent every fraction gets 50
                                            // percent.
                                            double defaultvalue = 50;

                                            SGC.MCNeedle = defaultvalue;
                                            SGC.MCBranch = defaultvalue;
                                            SGC.MCTopStem = defaultvalue;
                                            SGC.MCStem = defaultvalue;
                                            SGC.MCStump = defaultvalue;
                                            SGC.MCRoot = defaultvalue;
                                        }

                                        setdefault = false;
                                        // Same pattern for density: Average, Detailed, or species
                                        // defaults when the element is missing.
                                        if (BRINEZASpeciesGroup.Element(ns + "DryRawDensity") != null)
                                        {
                                            if (BRINEZASpeciesGroup.Element(ns + "DryRawDensity").Element(ns + "Average") != null)
                                            {
                                                double average = double.Parse(BRINEZASpeciesGroup.Element(ns + "DryRawDensity").Element(ns + "Average").Value);

                                                SGC.DDNeedle = average;
                                                SGC.DDBranch = average;
                                                SGC.DDTopStem = average;
                                                SGC.DDStem = average;
                                                SGC.DDStump = average;
                                                SGC.DDRoot = average;
                                            }
                                            else if (BRINEZASpeciesGroup.Element(ns + "DryRawDensity").Element(ns + "Detailed") != null)
                                            {
                                                XElement detailedelem = BRINEZASpeciesGroup.Element(ns + "DryRawDensity").Element(ns + "Detailed");

                                                SGC.DDNeedle = double.Parse(detailedelem.Element(ns + "Needle").Value);
                                                SGC.DDBranch = double.Parse(detailedelem.Element(ns + "Branch").Value);
                                                SGC.DDTopStem = double.Parse(detailedelem.Element(ns + "TopStem").Value);
                                                SGC.DDStem = double.Parse(detailedelem.Element(ns + "Stem").Value);
                                                SGC.DDStump = double.Parse(detailedelem.Element(ns + "Stump").Value);
                                                SGC.DDRoot = double.Parse(detailedelem.Element(ns + "Root").Value);
                                            }
                                        }
                                        else
                                        {
                                            setdefault = true;
                                        }
                                        // Default densities depend on species; species 0 gets the
                                        // mixed set.
                                        if (setdefault)
                                        {
                                            //defaultvalues
                                            if (SGC.Species == 1)
                                            {
                                                SGC.DDNeedle = 370;
                                                SGC.DDBranch = 405;
                                                SGC.DDTopStem = 370;
                                                SGC.DDStem = 390;
                                                SGC.DDStump = 440;
                                                SGC.DDRoot = 440;
                                            }
                                            else if (SGC.Species == 2)
                                            {
                                                SGC.DDNeedle = 350;
                                                SGC.DDBranch = 465;
                                                SGC.DDTopStem = 400;
                                                SGC.DDStem = 385;
                                                SGC.DDStump = 420;
                                                SGC.DDRoot = 420;
                                            }
                                            else if (SGC.Species == 3)
                                            {
                                                SGC.DDNeedle = 300;
                                                SGC.DDBranch = 500;
                                                SGC.DDTopStem = 450;
                                                SGC.DDStem = 490;
                                                SGC.DDStump = 490;
                                                SGC.DDRoot = 490;
                                            }
                                            else
                                            {
                                                //Blandat
                                                SGC.DDNeedle = 300;
                                                SGC.DDBranch = 400;
                                                SGC.DDTopStem = 370;
                                                SGC.DDStem = 385;
                                                SGC.DDStump = 385;
                                                SGC.DDRoot = 385;
                                            }
                                        }
                                        
                                        setdefault = false;
                                        // Same pattern for heat value, with 19.2 for every
                                        // fraction by default.
                                        if (BRINEZASpeciesGroup.Element(ns + "HeatValue") != null)
                                        {
                                            if (BRINEZASpeciesGroup.Element(ns + "HeatValue").Element(ns + "Average") != null)
                                            {
                                                double average = double.Parse(BRINEZASpeciesGroup.Element(ns + "HeatValue").Element(ns + "Average").Value);

                                                SGC.HVNeedle = average;
                                                SGC.HVBranch = average;
                                                SGC.HVTopStem = average;
                                                SGC.HVStem = average;
                                                SGC.HVStump = average;
                                                SGC.HVRoot = average;
                                            }
                                            else if (BRINEZASpeciesGroup.Element(ns + "HeatValue").Element(ns + "Detailed") != null)
                                            {
                                                XElement detailedelem = BRINEZASpeciesGroup.Element(ns + "HeatValue").Element(ns + "Detailed");

                                                SGC.HVNeedle = double.Parse(detailedelem.Element(ns + "Needle").Value);
                                                SGC.HVBranch = double.Parse(detailedelem.Element(ns + "Branch").Value);
                                                SGC.HVTopStem = double.Parse(detailedelem.Element(ns + "TopStem").Value);
                                                SGC.HVStem = double.Parse(detailedelem.Element(ns + "Stem").Value);
                                                SGC.HVStump = double.Parse(detailedelem.Element(ns + "Stump").Value);
                                                SGC.HVRoot = double.Parse(detailedelem.Element(ns + "Root").Value);
                                            }
                                        }
                                        else
                                        {
                                            setdefault = true;
                                        }
                                        if (setdefault)
                                        {
                                            double defaultvalue = 19.2;

                                            SGC.HVNeedle = defaultvalue;
                                            SGC.HVBranch = defaultvalue;
                                            SGC.HVTopStem = defaultvalue;
                                            SGC.HVStem = defaultvalue;
                                            SGC.HVStump = defaultvalue;
                                            SGC.HVRoot = defaultvalue;
                                        }


                                        if (BRINEZASpeciesGroup.Element(ns + "StemDefaultsID") != null)
                                        {
                                            // An id without a matching entry leaves -1, so the
                                            // group gets no learned or estimated stem values.
                                            SGC.StemValuesListIndex = StemValuesList.FindIndex(svp => svp.StemDefaultsID == BRINEZASpeciesGroup.Element(ns + "StemDefaultsID").Value);
                                            // Marks the entry so that CopySettings keeps it.
                                            if (SGC.StemValuesListIndex >= 0)
                                                StemValuesList[SGC.StemValuesListIndex].Used = true;
                                        }

                                    }
                                }
                            }
                        }
                        //sort the lists with lowerdiamater
                        SGC.StemFunctions.Sort(SGC.Compare);
                        // Sorted by ascending fromdiameter, which the function choice in
                        // ApplyBiomassFunctions requires.
                        SGC.StumpFunctions.Sort(SGC.Compare);
                    }

                    //Add result request to list
                    if (XHPRCMSettings.Element(ns + "ResultRequest") != null)
                    {
                        // Each child of ResultRequest becomes one or more requests, kept in
                        // document order.
                        foreach (XElement ResultRequest in XHPRCMSettings.Element(ns + "ResultRequest").Elements())
                        {
                            if (ResultRequest.Name.LocalName == "StemBiomass")
                            {
                                ResultRequest StemBiomassResult = new ResultRequest();
                                StemBiomassResult.rrtype = "StemBiomass";
                                // StemSubset must be one of the enum names exactly.
                                StemBiomassResult.stemsubset = (ResultRequest.StemSubset)Enum.Parse(typeof(ResultRequest.StemSubset), ResultRequest.Element(ns + "StemSubset").Value);
                                StemBiomassResult.needles = bool.Parse(ResultRequest.Element(ns + "StemComponent").Element(ns + "Needles").Value);
                                StemBiomassResult.branches = bool.Parse(ResultRequest.Element(ns + "StemComponent").Element(ns + "Branches").Value);
                                StemBiomassResult.topabove50 = bool.Parse(ResultRequest.Element(ns + "StemComponent").Element(ns + "TopAbove50").Value);
                                StemBiomassResult.stemresiduebelow50 = bool.Parse(ResultRequest.Element(ns + "StemComponent").Element(ns + "StemResidueBelow50").Value);
                                StemBiomassResult.includedproducts = bool.Parse(ResultRequest.Element(ns + "StemComponent").Element(ns + "IncludedProducts").Value);
                                StemBiomassResult.title = ResultRequest.Element(ns + "ResultTitle").Value;
                                StemBiomassResult.quantity = ResultRequest.Element(ns + "StemQuantity").Value;

                                // The unit is fixed now and written as the Unit attribute of each
                                // result.
                                StemBiomassResult.unit = GetUnit(StemBiomassResult);

                                Results.Add(StemBiomassResult);
                            }
                            else if (ResultRequest.Name.LocalName == "StumpBiomass")
                            {
                                ResultRequest StumpBiomassResult = new ResultRequest();
                                StumpBiomassResult.rrtype = "StumpBiomass";
                                StumpBiomassResult.stumpcore = bool.Parse(ResultRequest.Element(ns + "StumpComponent").Element(ns + "StumpCore").Value);
                                StumpBiomassResult.roots = bool.Parse(ResultRequest.Element(ns + "StumpComponent").Element(ns + "Roots").Value);

                                StumpBiomassResult.title = ResultRequest.Element(ns + "ResultTitle").Value;
                                StumpBiomassResult.quantity = ResultRequest.Element(ns + "StumpQuantity").Value;

                                StumpBiomassResult.unit = GetUnit(StumpBiomassResult);

                                Results.Add(StumpBiomassResult);   
                            }
                            else if (ResultRequest.Name.LocalName == "StemInfo")
                            {
                                // Each StemInfo child becomes its own request, titled by its
                                // element name.
                                foreach (XElement ResultTitle in ResultRequest.Elements())
                                {
                                    ResultRequest StemInfoResult = new ResultRequest();
                                    StemInfoResult.rrtype = "StemInfo";
                                    StemInfoResult.title = ResultTitle.Name.LocalName;
                                    
                                    // Only titles with a Quantity attribute get a quantity-based
                                    // unit.
                                    if (ResultTitle.Attribute("Quantity") != null)
                                    {
                                        StemInfoResult.quantity = ResultTitle.Attribute("Quantity").Value;
                                        StemInfoResult.unit = GetUnit(StemInfoResult);
                                    }
                                    else
                                    {
                                        StemInfoResult.unit = GetUnit(StemInfoResult);
                                    }
                                    // DominantHeight outputs the site index, so Process must set
                                    // it.
                                    if (StemInfoResult.title == "DominantHeight") SIneeded = true;
                                    Results.Add(StemInfoResult);
                                }
                            }
                        }
                    }

                    // Maps product names in the settings item to the Machine's product keys.
                    if (XSettingsItem.Element(ns + "IncludedProducts") != null)
                    {
                        int productkey = 0;
                        // ProductDefinition elements are found in the Machine's namespace.
                        XNamespace objns = XMachine.Name.Namespace;

                        foreach (var includedproduct in XSettingsItem.Element(ns + "IncludedProducts").Elements(ns + "ProductInfo"))
                        {
                            if (XMachine.Elements(objns + "ProductDefinition").Count() > 0)
                            {
                                foreach (var productdefinition in XMachine.Elements(objns + "ProductDefinition"))
                                {
                                    if (productdefinition.Descendants(objns + "ProductInfo").Count() > 0 && productdefinition.Descendants(objns + "ProductKey").Count() > 0)
                                    {
                                        // A settings ProductInfo matches a ProductDefinition
                                        // through that definition's first ProductInfo descendant,
                                        // and its first ProductKey is recorded. Empty values never
                                        // match.
                                        if (includedproduct.Value != "" && includedproduct.Value == productdefinition.Descendants(objns + "ProductInfo").First().Value)
                                        {
                                            productkey = int.Parse(productdefinition.Descendants(objns + "ProductKey").First().Value);
                                            IncludedProducts.Add(productkey);
                                        }
                                    }
                                }
                            }
                        }      
                    }
                }
                else
                    return false;
                
                return true;
            }

            /// <summary>
            /// Writes the used settings and the assembly and schema versions into the
            /// ObjectDefinition's Extension/BRINEZA, replacing any earlier copy. Returns false only
            /// when an Extension cannot be placed.
            /// </summary>
            public bool CopySettings()
            {
                XNamespace ns;
                if (XObjectDefinition != null)
                {
                    ns = XObjectDefinition.Name.Namespace;
                    //Ta bort BRINEZA-extension om finns
                    string strcopysettings = "Default";
                    // Without CopySettings the mode is "Default".
                    if (XHPRCMSettings.Element(ns + "CopySettings") != null)
                    {

                        strcopysettings = XHPRCMSettings.Element(ns + "CopySettings").Value;
                    }

                    // A missing Extension is created holding an empty BRINEZA element.
                    if (XObjectDefinition.Element(ns + "Extension") == null) //if the object includes extension element
                    {
                        // The new Extension goes before ObjectKey. Without ObjectKey nothing is
                        // written.
                        if (XObjectDefinition.Element(ns + "ObjectKey") != null)
                            XObjectDefinition.Element(ns + "ObjectKey").AddBeforeSelf(new XElement(ns + "Extension", new XElement(ns + "BRINEZA")));
                        else
                            return false;
                    }
                    else if (XObjectDefinition.Element(ns + "Extension").Element(ns + "BRINEZA") == null) //if the object does not include BRINEZA-extension then create one
                        XObjectDefinition.Element(ns + "Extension").Add(new XElement(ns + "BRINEZA"));

                    // Earlier settings and version elements are removed, so repeated runs leave
                    // one copy of each.
                    while (XObjectDefinition.Element(ns + "Extension").Element(ns + "BRINEZA").Element(ns + "BRINEZASettings") != null)
                        XObjectDefinition.Element(ns + "Extension").Element(ns + "BRINEZA").Element(ns + "BRINEZASettings").Remove(); //remove old BRINEZA-extension
                    while (XObjectDefinition.Element(ns + "Extension").Element(ns + "BRINEZA").Element(ns + "BRINEZAVersion") != null)
                        XObjectDefinition.Element(ns + "Extension").Element(ns + "BRINEZA").Element(ns + "BRINEZAVersion").Remove();

                    XElement BRINEZAVersion = new XElement(ns + "BRINEZAVersion");
                    // Version of the running assembly, so the report records which build produced
                    // it.
                    BRINEZAVersion.Add(new XElement(ns + "Assembly", Assembly.GetExecutingAssembly().GetName().Version.ToString()));
                    BRINEZAVersion.Add(new XElement(ns + "Schema", schemaVersion));

                    XElement shprcms = new XElement(XHPRCMSettings); //Make local copy of the settings to not removing the default values
                    // "Default and StemDefaultValues" keeps only used entries, filled with the
                    // values applied in this run.
                    if (strcopysettings == "Default and StemDefaultValues")
                    {
                        //Extract used stemdefaultvalues and put is as object specific settings.
                        List<XElement> toremove = new List<XElement>();
                        // StemValuesList was built from XHPRCMSettings in element order, so index
                        // i names the same StemDefaultValues element in the copy.
                        for (int i = 0; i < StemValuesList.Count; i++)
                        {
                            if (StemValuesList[i].Used)
                            {
                                for (int j = 0; j < StemValuesList[i].StemDefaultValues.Count; j++)
                                {
                                    //modify the list
                                    if (StemValuesList[i].Used)
                                    {
                                        var sdv = StemValuesList[i].StemDefaultValues[j];
                                        // The class element is found by its lower limit, so the
                                        // sort in PrepareSettings does not affect the match.
                                        var elem = shprcms.Elements(ns + "StemDefaultValues").ElementAt(i).Elements(ns + "DBHClassDefaults").First(p => int.Parse(p.Element(ns + "DBHClassLowerLimit").Value) == sdv.DBHClassLowerLimit);
                                        elem.Element(ns + "SampleCount").Value = sdv.SampleCount.ToString();
                                        elem.Element(ns + "TreeHeight").Value = Math.Round(sdv.TreeHeight).ToString();
                                        elem.Element(ns + "HeightLastCut").Value = Math.Round(sdv.HeightLastCut).ToString();
                                        elem.Element(ns + "DiameterLastCut").Value = Math.Round(sdv.DiameterLastCut).ToString();
                                        elem.Element(ns + "VolumeOBLastCut").Value = Math.Round(sdv.VolumeOBLastCut, 4).ToString();
                                        elem.Element(ns + "VolumeUBLastCut").Value = Math.Round(sdv.VolumeUBLastCut, 4).ToString();
                                        // A missing Taper element is added so the value can be
                                        // written.
                                        if (elem.Element(ns + "Taper") == null)
                                                elem.Add(new XElement(ns + "Taper"));
                                        // Taper is stored in hundredths again: 0.2 is written as
                                        // "20".
                                        elem.Element(ns + "Taper").Value = Math.Round(sdv.Taper * 100).ToString();
                                    }
                                }
                            }
                            else
                            {
                                // Removal is deferred, so the ElementAt(i) lookups above keep
                                // matching StemValuesList indices.
                                toremove.Add(shprcms.Elements(ns + "StemDefaultValues").ElementAt(i));    
                            }
                        }
                        foreach (var xelem in toremove)
                            xelem.Remove();
                    }

                    // "Default" and "Minimal" drop all stem default values. Any unlisted mode
                    // keeps the block unchanged.
                    if (strcopysettings == "Default" | strcopysettings == "Minimal")
                        while (shprcms.Element(ns + "StemDefaultValues") != null)
                            shprcms.Element(ns + "StemDefaultValues").Remove();

                    // "Minimal" also drops the description, the default coordinate, the copy mode
                    // and the settings item.
                    if (strcopysettings == "Minimal")
                    {
                        XElement removeelem;
                        if ((removeelem = shprcms.Element(ns + "Description")) != null) removeelem.Remove();
                        if ((removeelem = shprcms.Element(ns + "DefaultCoordinate")) != null) removeelem.Remove();
                        if ((removeelem = shprcms.Element(ns + "CopySettings")) != null) removeelem.Remove();
                        while ((removeelem = shprcms.Element(ns + "BRINEZASettingsItem")) != null) removeelem.Remove();
                    }

                    //1. if the BRINEZA extension already exists there will no be made a match
                    if (XObjectDefinition.Element(ns + "Extension").Element(ns + "BRINEZA").Element(ns + "UseBRINEZASettingsID") != null)
                    {
                        // When the object names a settings id, the version and settings follow
                        // that element so the id stays first.
                        XObjectDefinition.Element(ns + "Extension").Element(ns + "BRINEZA").Element(ns + "UseBRINEZASettingsID").AddAfterSelf(BRINEZAVersion);
                        XObjectDefinition.Element(ns + "Extension").Element(ns + "BRINEZA").Element(ns + "BRINEZAVersion").AddAfterSelf(shprcms);
                    }
                    else
                    {
                        // Without an id the version is appended and the settings follow it.
                        XObjectDefinition.Element(ns + "Extension").Element(ns + "BRINEZA").Add(BRINEZAVersion);
                        XObjectDefinition.Element(ns + "Extension").Element(ns + "BRINEZA").Element(ns + "BRINEZAVersion").AddAfterSelf(shprcms);
                    }


                }
                return true;
            }

            /// <summary>
            /// Builds the StemClass for one Stem element. It reads species group, category, bunch
            /// key, DBH, reference diameter, RT90 position and logs, and for single-tree-processed
            /// stems computes height, crown height and warnings.
            /// </summary>
            public StemClass PrepareStemClass(XElement stem)
            {
                XNamespace ns = stem.Name.Namespace;
                StemClass StemK = new StemClass();

                // SpeciesGroupKey must parse as an int, as in AddStem.
                int speciesgroupkey = int.Parse(stem.Element(ns + "SpeciesGroupKey").Value);
                StemK.SpeciesGroupKey = speciesgroupkey;

                //get spgrp for BH value
                SpeciesGroupClass SGC = GetSpeciesGroupClass(speciesgroupkey);
                // A group not found leaves BH and Species at their StemClass defaults.
                if (SGC != null)
                {
                    StemK.BH = SGC.DBHHeight;
                    StemK.Species = SGC.Species;
                }

                StemK.StemKey = int.Parse(stem.Element(ns + "StemKey").Value);

                // The ProcessingCategory text must name a StemClass.ProcessingCategories value
                // exactly.
                StemK.ProcessingCategory = (StemClass.ProcessingCategories)Enum.Parse(typeof(StemClass.ProcessingCategories), stem.Element(ns + "ProcessingCategory").Value);

                string tempstr;
                // Only the four listed texts change the value; any other text leaves the StemClass
                // default.
                if (stem.Element(ns + "BioEnergyAdaption") != null && (tempstr = stem.Element(ns + "BioEnergyAdaption").Value) != null)
                {
                    if (tempstr == "None") StemK.BioEnergyAdapted = StemClass.BioEnergyAdaptionTypes.None;
                    else if (tempstr == "Logging residues") StemK.BioEnergyAdapted = StemClass.BioEnergyAdaptionTypes.LoggingResudies;
                    else if (tempstr == "Stumps") StemK.BioEnergyAdapted = StemClass.BioEnergyAdaptionTypes.Stumps;
                    else if (tempstr == "Logging residues and stumps") StemK.BioEnergyAdapted = StemClass.BioEnergyAdaptionTypes.LoggingResiduesAndStumps;
                }
                else StemK.BioEnergyAdapted = StemClass.BioEnergyAdaptionTypes.None;

                XElement representativestem;

                // The kind of stem element must agree with ProcessingCategory, otherwise the run
                // stops with the StemKey in the message.
                if ((representativestem = stem.Element(ns + "SingleTreeProcessedStem")) != null)
                {
                    if (StemK.ProcessingCategory != StemClass.ProcessingCategories.SingleTreeProcessing)
                        throw new Exception("ProcessingCategory mismatch StemKey " + stem.Element(ns + "StemKey").Value);
                }
                else if ((representativestem = stem.Element(ns + "MultiTreeProcessedStem")) != null)
                {
                    // Any felled or multi-tree stem makes Auto optimization apply learned values.
                    NonSingleTreeProcessedStems = true;
                    if (StemK.ProcessingCategory != StemClass.ProcessingCategories.MultiTreeProcessing)
                        throw new Exception("ProcessingCategory mismatch StemKey " + stem.Element(ns + "StemKey").Value);
                    // Each multi-tree stem counts toward its bunch key.
                    int BunchKey = int.Parse(stem.Element(ns + "MultiTreeProcessedStem").Element(ns + "StemBunchKey").Value);
                    BunchKeyCount.AddKey(BunchKey);
                    StemK.StemBunchKey = BunchKey;
                }
                else if ((representativestem = stem.Element(ns + "SingleTreeFelledStem")) != null)
                {
                    NonSingleTreeProcessedStems = true;
                    if (StemK.ProcessingCategory != StemClass.ProcessingCategories.SingleTreeFelling)
                        throw new Exception("ProcessingCategory mismatch StemKey " + stem.Element(ns + "StemKey").Value);
                }
                else if ((representativestem = stem.Element(ns + "MultiTreeFelledStem")) != null)
                {
                    NonSingleTreeProcessedStems = true;
                    if (StemK.ProcessingCategory != StemClass.ProcessingCategories.MultiTreeFelling)
                        throw new Exception("ProcessingCategory mismatch StemKey " + stem.Element(ns + "StemKey").Value);
                    int BunchKey = int.Parse(stem.Element(ns + "MultiTreeFelledStem").Element(ns + "StemBunchKey").Value);
                    BunchKeyCount.AddKey(BunchKey);
                    StemK.StemBunchKey = BunchKey;
                }

                // Without a DBH element the StemClass default is kept.
                if (representativestem != null && representativestem.Element(ns + "DBH") != null)
                    StemK.DBH = int.Parse(representativestem.Element(ns + "DBH").Value);

                // The reference diameter and its height feed the taper and DBH estimates.
                if (representativestem.Element(ns + "ReferenceDiameter") != null)
                {
                    StemK.ReferenceDiameter = int.Parse(representativestem.Element(ns + "ReferenceDiameter").Value);
                    StemK.ReferenceDiameterHeight = int.Parse(representativestem.Element(ns + "ReferenceDiameter").Attribute("referenceDiameterHeight").Value);
                }

                XElement StemCoordinates = stem.Element(ns + "StemCoordinates");

                // Coordinates outside the accepted range leave the RT90 position at the StemClass
                // default.
                if (StemCoordinates != null)
                {
                    double latit = 0;
                    double longit = 0;
                    double RT90X = 0;
                    double RT90Y = 0;
                    double RT90H = meanRT90H;

                    latit = double.Parse(StemCoordinates.Element(ns + "Latitude").Value);
                    longit = double.Parse(StemCoordinates.Element(ns + "Longitude").Value);
                    if (latit >= 55 & latit <= 71 & longit >= 4.5 & longit <= 32)
                        if (Convert_RT90(latit, longit, ref RT90X, ref RT90Y, ref RT90H))
                        {
                            // Rounded to whole RT90 units for the site-index grid.
                            StemK.RT90X = (int)Math.Round(RT90X);
                            StemK.RT90Y = (int)Math.Round(RT90Y);
                        }
                }

                // Logs are only read for processed stems; felled stems have no log data here.
                if (StemK.ProcessingCategory == StemClass.ProcessingCategories.SingleTreeProcessing || StemK.ProcessingCategory == StemClass.ProcessingCategories.MultiTreeProcessing)
                {
                    bool dblocNA = false;
                    if (representativestem != null && representativestem.Element(ns + "Log") != null)
                    {
                        foreach (XElement LogElement in representativestem.Elements(ns + "Log"))
                        {
                            LogClass log = new LogClass();
                            // Diameters start at 0, so a missing category stays 0.
                            log.DiaMOB = 0;
                            log.DiaTOB = 0;
                            log.Length = 0;           

                            if (StemK.ProcessingCategory == StemClass.ProcessingCategories.SingleTreeProcessing)
                            {
                                // Only single-tree-processed logs have their diameters read.
                                foreach (var LogDiameter in LogElement.Descendants(ns + "LogDiameter"))
                                {
                                    if (LogDiameter.Attribute("logDiameterCategory").Value == "Top ob")
                                    {
                                        log.DiaTOB = int.Parse(LogDiameter.Value);
                                    }
                                    else if (LogDiameter.Attribute("logDiameterCategory").Value == "Mid ob")
                                    {
                                        log.DiaMOB = int.Parse(LogDiameter.Value);
                                    }
                                    else if (LogDiameter.Attribute("logDiameterCategory").Value == "Butt ob")
                                    {
                                        log.DiaBOB = int.Parse(LogDiameter.Value);
                                    }
                                }
                                // A log without Top ob diameter blocks the height calculation for
                                // the whole stem.
                                if (log.DiaTOB == 0)
                                {
                                    StemK.Warning += "Log missing Top ob diameter" + Environment.NewLine; dblocNA = true;
                                }
                            }

                            // LogLength is required in every log.
                            log.Length = int.Parse(LogElement.Descendants(ns + "LogLength").First().Value);

                            // -1 marks a log without product, which no included product matches.
                            if (LogElement.Descendants(ns + "ProductKey").Count() > 0)
                            {
                                log.ProductKey = int.Parse(LogElement.Descendants(ns + "ProductKey").First().Value);
                            }
                            else log.ProductKey = -1;

                            // The m3sob volume is taken when present; otherwise the volume stays
                            // at its default.
                            var logvolumes = from el in LogElement.Descendants(ns + "LogVolume")
                                             where (string)el.Attribute("logVolumeCategory") == "m3sob"
                                             select el;
                            if (logvolumes.Count() > 0) log.Volume = double.Parse(logvolumes.First().Value);

                            logvolumes = from el in LogElement.Descendants(ns + "LogVolume")
                                         where (string)el.Attribute("logVolumeCategory") == "m3sub"
                                         select el;
                            if (logvolumes.Count() > 0) log.VolumeUB = double.Parse(logvolumes.First().Value);

                            // Logs keep document order, so the last log gives the diameter and
                            // height at the last cut.
                            StemK.Logs.Add(log);

                            // The stem's measured volume is the sum of its logs.
                            StemK.VolumeOBLastCut += log.Volume;
                            StemK.VolumeUBLastCut += log.VolumeUB;
                        }
                    }
                    if (StemK.ProcessingCategory == StemClass.ProcessingCategories.SingleTreeProcessing)
                    {
                        // DBH under 50 only adds a warning, and the DBH check against the logs is
                        // skipped.
                        if (StemK.DBH < 50)
                        {
                            StemK.Warning += "DBH = " + StemK.DBH.ToString() + " mm" + Environment.NewLine; 
                        }
                        else if (representativestem != null && StemK.Logs.Count() > 0)
                        {
                            // Walks up the stem, summing log lengths to find the first log that
                            // ends above breast height.
                            int prevlength = 0;
                            int prevdia = 0;
                            bool DBHCanBeCorrected = false;
                            bool hasincreasingdiameter = false;
                            foreach (var log in StemK.Logs)
                            {
                                prevlength += log.Length;
                                // A log above breast height with a top diameter over DBH ends the
                                // check with a warning.
                                if (prevlength > StemK.BH & log.DiaTOB > StemK.DBH)
                                {
                                    //Warning
                                    StemK.Warning += "Log diameter (Top ob) exceeding DBH" + Environment.NewLine; 
                                    hasincreasingdiameter = false;
                                    break;
                                }
                                // A log thicker at its top than the previous log's top only warns,
                                // after the loop.
                                if (prevdia > 0 && log.DiaTOB > prevdia) hasincreasingdiameter = true;
                                prevdia = log.DiaTOB;
                                // Example: BH 130, first log 430 long with top 240, DBH 330. 240 +
                                // 0.2 × 300 = 300 is below 330, so DBH becomes 300 and is marked
                                // corrected.
                                if (prevlength > StemK.BH && DBHCanBeCorrected == false)
                                {
                                    DBHCanBeCorrected = true;
                                    if (log.DiaTOB > 0)
                                    {
                                        double taper = 0.2;
                                        if (StemK.DBH > log.DiaTOB + taper * (prevlength - StemK.BH)) //Korrigera bara om DBH är större än summan
                                        {
                                            StemK.DBH = (int)Math.Round(log.DiaTOB + taper * (prevlength - StemK.BH));
                                            StemK.DBHCorrected = true;
                                        }
                                    }
                                }
                            }
                            if (hasincreasingdiameter)
                                StemK.Warning += "Increasing diameter along stem" + Environment.NewLine;
                        }
                        if (representativestem != null)
                        {
                            // Height needs a positive DBH and a Top ob diameter on every log.
                            if (StemK.DBH > 0 & !dblocNA)
                            {
                                if (StemK.Logs.Count > 0)
                                {
                                    // DPW is the last log's top diameter and HPW the total log
                                    // length.
                                    StemK.DPW = StemK.Logs.Last().DiaTOB;
                                    StemK.HPW = 0;
                                    foreach (var l in StemK.Logs) StemK.HPW += l.Length;
                                    // A last-cut diameter of 200 or more sets NoTop, which makes
                                    // the biomass methods zero the top fractions and scale crown
                                    // biomass.
                                    StemK.NoTop = (StemK.DPW >= 200);
                                    if (StemK.Species == 1)
                                    {
                                        StemK.Height = KiljHeightPine(StemK);
                                        // 10 is added to any positive height; a height of 0 stays
                                        // 0 and still means no height.
                                        if (StemK.Height > 0) StemK.Height += 10;
                                        StemK.HCR = HCRPine(StemK);
                                    }
                                    else if (StemK.Species == 2)
                                    {
                                        StemK.Height = KiljHeightSpruce(StemK);
                                        if (StemK.Height > 0) StemK.Height += 10;
                                        StemK.HCR = HCRSpruce(StemK);
                                    }
                                    else if (StemK.Species == 3)
                                    {
                                        StemK.Height = KiljHeightBirch(StemK);
                                        if (StemK.Height > 0) StemK.Height += 10;
                                        StemK.HCR = HCRSpruce(StemK); //HCRSpruce ok.
                                    }

                                    //Warining if height calculation is wrong
                                    if (StemK.HPW < StemK.BH)
                                    {
                                        StemK.Warning += "Last cut below breast height" + Environment.NewLine;
                                    }
                                    if (StemK.Height > 0 && StemK.Height < StemK.HPW)
                                    {
                                        StemK.Warning += "Calculated height lower than total length of logs" + Environment.NewLine;
                                    }
                                }
                            }                           
                        }
                    }
                }
                return StemK;
            }

            /// <summary>
            /// Adds one single-tree-processed stem to the learned means of its DBH class, and
            /// records every other stem of the object for StemValuesOptimizationFinish. Excluded
            /// stems are skipped.
            /// </summary>
            public void StemValuesOptimization(ref List<StemClass> stemclasslist, int index)
            {
                StemClass stemclass = stemclasslist[index];
                if (!stemclass.Exclude)
                {
                    if (stemclass.ProcessingCategory == StemClass.ProcessingCategories.SingleTreeProcessing)
                    {
                        //Optimization starts here
                        SpeciesGroupClass spc = GetSpeciesGroupClass(stemclass.SpeciesGroupKey);
                        if (spc != null)
                        {
                            if (spc.StemValuesListIndex >= 0)
                            {
                                // Auto and Always learn here. Never has no optimized classes.
                                // StemValuesOptimizationFinish decides whether Auto uses them.
                                if (StemValuesList[spc.StemValuesListIndex].Optimization == StemValuesEntry.OptimizationEnum.Auto | StemValuesList[spc.StemValuesListIndex].Optimization == StemValuesEntry.OptimizationEnum.Always)
                                {
                                    // Stems without a computed height are not learned from.
                                    if (stemclass.Height != 0)
                                    {
                                        List<StemValuesEntry.StemValues> defvalues = StemValuesList[spc.StemValuesListIndex].StemOptimizedValues;
                                        // Classes with limits 100, 200 and 300: DBH 250 uses class
                                        // 1, DBH 350 the last class, and DBH 100 is not learned,
                                        // since the first limit must be below DBH.
                                        if (defvalues.Count > 0 && defvalues[0].DBHClassLowerLimit < stemclass.DBH)
                                        {
                                            int i = 0;
                                            for (i = 0; i < defvalues.Count - 1; i++)
                                                if (stemclass.DBH >= defvalues[i].DBHClassLowerLimit && stemclass.DBH < defvalues[i + 1].DBHClassLowerLimit)
                                                {
                                                    break;
                                                }
                                            // The class index is kept on the stem for the
                                            // EstimatedStem result.
                                            stemclasslist[index].StemValuesIndex = i;

                                            StemValuesEntry.StemValues sv = defvalues[i];
                                            // Running mean: a class mean of 2000 over 2 samples
                                            // and a new stem of 2300 give d = 3 and 2000 × 2/3 +
                                            // 2300/3 = 2100.
                                            double d = (++sv.SampleCount);
                                            sv.TreeHeight = sv.TreeHeight * (d - 1) / d + stemclass.Height / d;
                                            sv.HeightLastCut = sv.HeightLastCut * (d - 1) / d + stemclass.HPW / d;
                                            sv.DiameterLastCut = sv.DiameterLastCut * (d - 1) / d + stemclass.DPW / d;
                                            sv.VolumeOBLastCut = sv.VolumeOBLastCut * (d - 1) / d + stemclass.VolumeOBLastCut / d;
                                            sv.VolumeUBLastCut = sv.VolumeUBLastCut * (d - 1) / d + stemclass.VolumeUBLastCut / d;
                                            //taper
                                            double taper;
                                            // Taper is measured only when the reference diameter
                                            // lies more than 10 below breast height.
                                            if (stemclass.ReferenceDiameter != 0 && stemclass.BH - stemclass.ReferenceDiameterHeight > 10)
                                            {
                                                // Example: BH 130, reference height 30, reference
                                                // diameter 320 and DBH 300 give 20 / 100 = 0.2.
                                                taper = ((double)(stemclass.ReferenceDiameter - stemclass.DBH) / (double)(stemclass.BH - stemclass.ReferenceDiameterHeight));
                                                if (taper >= 0 && taper <= 0.5) //taper mellan 0-50% 
                                                {
                                                    // Averaged over valid samples only. The first valid
                                                    // sample replaces the start value, since its weight
                                                    // for the old mean is 0.
                                                    sv.Taper = sv.Taper * (d - sv.CountMissingRefDiam - 1) / (d - sv.CountMissingRefDiam) + taper / (d - sv.CountMissingRefDiam); //startvärde bortses
                                                }
                                                else sv.CountMissingRefDiam++;
                                            }
                                            else sv.CountMissingRefDiam++;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // These stems get estimated values after all stems have been learned from.
                        NonSingleTreeProcIndex.Add(index);
                    }
                }
            }

            /// <summary>
            /// Copies learned class means into the defaults where allowed, then gives each recorded
            /// stem of this object height, last-cut height, last-cut diameter and crown height from
            /// its class. Stems without DBH also get a DBH from the reference diameter.
            /// </summary>
            public void StemValuesOptimizationFinish(ref List<StemClass> stemclasslist)
            {
                foreach (StemValuesEntry SVE in StemValuesList)
                {
                    // Index j is the same class in both lists, as both were sorted by the same
                    // limits.
                    for (int j = 0; j < SVE.StemOptimizedValues.Count; j++)
                    {
                        StemValuesEntry.StemValues ssv = SVE.StemOptimizedValues[j];
                        StemValuesEntry.StemValues sdsv = SVE.StemDefaultValues[j];
                        // Classes with fewer than 3 learned stems keep the configured defaults.
                        // Auto uses learned values only when the object has stems that need estimating.
                        if (ssv.SampleCount >= 3 && (SVE.Optimization != StemValuesEntry.OptimizationEnum.Auto || NonSingleTreeProcessedStems))
                        {
                            sdsv.TreeHeight = ssv.TreeHeight;
                            sdsv.HeightLastCut = ssv.HeightLastCut;
                            sdsv.DiameterLastCut = ssv.DiameterLastCut;
                            sdsv.VolumeOBLastCut = ssv.VolumeOBLastCut;
                            sdsv.VolumeUBLastCut = ssv.VolumeUBLastCut;
                            sdsv.SampleCount = ssv.SampleCount;
                            // Taper is copied only when at least 3 samples gave a valid taper.
                            if (ssv.SampleCount - ssv.CountMissingRefDiam >= 3) sdsv.Taper = ssv.Taper;
                        }
                    }
                }
                // An object without stems in this report has no species group and nothing to estimate.
                if (SpeciesGroups.Count == 0) return;
                //findout which speciesgroup aktuell är belonging to the object, retrieve the structure 
                SpeciesGroupClass aktuell = SpeciesGroups[0];
                // The species group of the last stem looked up is reused while consecutive stems
                // share its key.
                int aktuellgroupkey = aktuell.SpeciesGroupKey;

                foreach (int i in NonSingleTreeProcIndex)
                {
                    if (aktuellgroupkey != stemclasslist[i].SpeciesGroupKey) { aktuell = GetSpeciesGroupClass(stemclasslist[i].SpeciesGroupKey); aktuellgroupkey = aktuell.SpeciesGroupKey; } // dont retreive for each row if is has not changed
                    if (aktuell.StemValuesListIndex >= 0)
                    {
                        if (stemclasslist[i].DBH > 1) //If DBH. Note! DBH = 1 is considered the same as DBH is not present. This in order to handle data collected Automail
                        {
                            // Defaults now hold learned values where the copy above applied.
                            List<StemValuesEntry.StemValues> defvalues = StemValuesList[aktuell.StemValuesListIndex].StemDefaultValues;
                            // Same class choice as in learning: DBH must exceed the first limit,
                            // and values above the last limit use the last class.
                            if (defvalues.Count > 0 && defvalues[0].DBHClassLowerLimit < stemclasslist[i].DBH)
                            {
                                int j = 0;
                                for (j = 0; j < defvalues.Count - 1; j++)
                                    if (stemclasslist[i].DBH >= defvalues[j].DBHClassLowerLimit && stemclasslist[i].DBH < defvalues[j + 1].DBHClassLowerLimit)
                                    {
                                        break;
                                    }

                                stemclasslist[i].StemValuesIndex = j;

                                StemValuesEntry.StemValues sv = defvalues[j];
                                stemclasslist[i].Height = sv.TreeHeight;
                                stemclasslist[i].HPW = sv.HeightLastCut;
                                stemclasslist[i].DPW = sv.DiameterLastCut;

                                if (stemclasslist[i].Species == 1) stemclasslist[i].HCR = HCRPine(stemclasslist[i]); //HCRpine ok.
                                else if (stemclasslist[i].Species == 2) stemclasslist[i].HCR = HCRSpruce(stemclasslist[i]); //HCRSpruce ok.
                                else if (stemclasslist[i].Species == 3) stemclasslist[i].HCR = HCRSpruce(stemclasslist[i]); //HCRSpruce ok.
                            }
                        }
                        else if (stemclasslist[i].ReferenceDiameter != 0) //DBH == 0 or DBH==1
                        {
                            // A DBH of 1 is estimated like a missing DBH, with a warning.
                            if (stemclasslist[i].DBH == 1)
                                stemclasslist[i].Warning += "DBH=1 treated as DBH missing." + Environment.NewLine;

                            List<StemValuesEntry.StemValues> defvalues = StemValuesList[aktuell.StemValuesListIndex].StemDefaultValues;
                            // Class limits are turned into reference-diameter limits with the
                            // first class's taper. With BH 130, reference height 30 and taper 0.2,
                            // limits 100, 200 and 300 become 120, 220 and 320, so a reference
                            // diameter of 250 uses class 1.
                            if (defvalues.Count > 0 && GetRefDiamFromDBH(stemclasslist[i], defvalues[0], defvalues[0].DBHClassLowerLimit) < stemclasslist[i].ReferenceDiameter)
                            {
                                int j = 0;
                                for (j = 0; j < defvalues.Count - 1; j++)
                                    if (stemclasslist[i].ReferenceDiameter >= GetRefDiamFromDBH(stemclasslist[i], defvalues[0], defvalues[j].DBHClassLowerLimit) && stemclasslist[i].ReferenceDiameter < GetRefDiamFromDBH(stemclasslist[i], defvalues[0], defvalues[j + 1].DBHClassLowerLimit))
                                    {
                                        break;
                                    }

                                stemclasslist[i].StemValuesIndex = j;

                                StemValuesEntry.StemValues sv = defvalues[j];
                                // DBH is the reference diameter corrected to breast height with
                                // the chosen class's taper: 250 + round(-100 × 0.2) = 230.
                                stemclasslist[i].DBH = stemclasslist[i].ReferenceDiameter + (int)Math.Round((stemclasslist[i].ReferenceDiameterHeight - stemclasslist[i].BH) * sv.Taper);
                                stemclasslist[i].DBHCorrected = true;
                                stemclasslist[i].Height = sv.TreeHeight;
                                stemclasslist[i].HPW = sv.HeightLastCut;
                                stemclasslist[i].DPW = sv.DiameterLastCut;

                                if (stemclasslist[i].Species == 1) stemclasslist[i].HCR = HCRPine(stemclasslist[i]); //HCRpine ok.
                                else if (stemclasslist[i].Species == 2) stemclasslist[i].HCR = HCRSpruce(stemclasslist[i]); //HCRSpruce ok.
                                else if (stemclasslist[i].Species == 3) stemclasslist[i].HCR = HCRSpruce(stemclasslist[i]); //HCRSpruce ok.

                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Reference diameter that a stem of the given DBH would have: DBH 100 with BH 130,
            /// reference height 30 and taper 0.2 gives 120.
            /// </summary>
            private int GetRefDiamFromDBH(StemClass stemclass, StemValuesEntry.StemValues stemvalues, int DBH)
            {
                return DBH + (int)Math.Round((stemclass.BH - stemclass.ReferenceDiameterHeight) * stemvalues.Taper);
            }


            /// <summary>
            /// Builds the stem's BRINEZAResults from all result requests and writes it through
            /// WriteResults. Excluded stems and stems of groups without settings have old results
            /// removed and nothing added.
            /// </summary>
            public bool PrepareResults(ref List<StemClass> stemclasslist, int stemindex, XElement stem)
            {
                if (!stemclasslist[stemindex].Exclude)
                {
                    bool calcedsomething = false;
                    bool hasstemvalues = false;
                    XNamespace ns = stem.Name.Namespace;
                    // Collects Biomass elements and, when present, one StemInfo element.
                    XElement xresults = new XElement(ns + "BRINEZAResults");
                    XElement xstemvalues = new XElement(ns + "StemInfo");

                    SpeciesGroupClass SGC = GetSpeciesGroupClass(stemclasslist[stemindex].SpeciesGroupKey);
                    if (SGC != null && SGC.HPRCMSGDefined)
                    {
                        // Biomass is computed once per stem and shared by all requests.
                        BiomassClass Bm = ApplyBiomassFunctions(stemclasslist[stemindex], SGC);
                        foreach (ResultRequest rr in Results)
                        {
                            if (rr.rrtype == "StemInfo")
                            {
                                //filter out results that is not valid for this stem based on the processingcategory
                                bool hide = false;
                                // Each category hides the StemInfo titles that do not apply to
                                // it. For example, single-tree-processed stems never show
                                // EstimatedStem.
                                switch (stemclasslist[stemindex].ProcessingCategory)
                                {
                                    case StemClass.ProcessingCategories.SingleTreeProcessing:
                                        hide |= rr.title == "EstimatedStem";
                                        break;
                                    case StemClass.ProcessingCategories.MultiTreeProcessing:
                                        hide |= rr.title == "StemJoined" || rr.title == "NoTop";
                                        break;
                                    case StemClass.ProcessingCategories.SingleTreeFelling:
                                        hide |= rr.title == "StemJoined" || rr.title == "NoTop" || rr.title == "ProcessedStem";
                                        break;
                                    case StemClass.ProcessingCategories.MultiTreeFelling:
                                        hide |= rr.title == "StemJoined" || rr.title == "NoTop" || rr.title == "ProcessedStem";
                                        break;

                                }

                                //limit unusable warnings and DBH that has not been corrected
                                hide |= rr.title == "Warnings" && stemclasslist[stemindex].Warning == "";
                                // DBHCorrected appears only for stems whose DBH was corrected or
                                // estimated.
                                hide |= rr.title == "DBHCorrected" && !stemclasslist[stemindex].DBHCorrected;
                                if (!hide)
                                {
                                    XElement rt = new XElement(ns + rr.title);
                                    // Only these titles get a Unit attribute in StemInfo.
                                    if (rr.title == "TreeHeight" | rr.title == "DominantHeight" | rr.title == "HeightToCrown" | rr.title == "EstimatedTop" | rr.title == "EstimatedStem" | rr.title == "ProcessedStem")
                                    {
                                        rt.Add(new XAttribute("Unit", rr.unit));
                                    }
                                    // Every value is text from GetRequestedResult, formatted with
                                    // the thread culture.
                                    rt.Value = GetRequestedResult(Bm, SGC, stemclasslist[stemindex], rr, stem);
                                    xstemvalues.Add(rt);
                                    calcedsomething = true;
                                    hasstemvalues = true;
                                }
                            }
                            else
                            {
                                // A BioEnergyAdapted subset is skipped for stems adapted for
                                // neither logging residues nor both, so these stems get no such
                                // result.
                                if (!(rr.rrtype == "StemBiomass" & (stemclasslist[stemindex].BioEnergyAdapted == StemClass.BioEnergyAdaptionTypes.None || stemclasslist[stemindex].BioEnergyAdapted == StemClass.BioEnergyAdaptionTypes.Stumps) & (rr.stemsubset == ResultRequest.StemSubset.Haulable_BioEnergyAdapted || rr.stemsubset == ResultRequest.StemSubset.Harvested_BioEnergyAdapted)))
                                {
                                    XElement ri = new XElement(ns + "Biomass");
                                    ri.Add(new XAttribute("Title", rr.title));
                                    ri.Add(new XAttribute("Unit", rr.unit));
                                    ri.Value = GetRequestedResult(Bm, SGC, stemclasslist[stemindex], rr, stem);
                                    xresults.Add(ri);
                                    calcedsomething = true;
                                }
                            }
                        }
                    }

                    // StemInfo is added after all Biomass elements.
                    if (hasstemvalues) xresults.Add(xstemvalues);
                    // With nothing calculated, WriteResults only removes old results.
                    if (calcedsomething)
                        return WriteResults(xresults, stem);
                    else
                        return WriteResults(null, stem);
                }
                else return WriteResults(null, stem);
            }

            /// <summary>
            /// Computes the dry-mass fractions for one stem by picking a stem function and a stump
            /// function by DBH and calling the matching method. A stem matching no threshold, or a
            /// name not listed, leaves those fractions as created.
            /// </summary>
            private BiomassClass ApplyBiomassFunctions(StemClass stemclass, SpeciesGroupClass speciesgroup)
            {
                BiomassClass Biomass = new BiomassClass();

                //Use the regression functions to calculate Biomass data from currently set StemData.

                //Stemfunctions first
                int s = 0;
                bool diafound = false;

                // Thresholds 0 and 150: DBH 149 uses the first function and DBH 150 the second.
                // With one function from 100, DBH 90 uses none.
                for (s = 0; s < speciesgroup.StemFunctions.Count; s++)
                {
                    if (s == speciesgroup.StemFunctions.Count - 1)
                        if (stemclass.DBH >= speciesgroup.StemFunctions[s].fromdiameter)
                        {
                            diafound = true;
                            break;                         
                        } //we have a function use with fromdiameter
                    if (s < speciesgroup.StemFunctions.Count - 1)
                        if (stemclass.DBH >= speciesgroup.StemFunctions[s].fromdiameter && stemclass.DBH < speciesgroup.StemFunctions[s + 1].fromdiameter)
                        {
                            diafound = true;
                            break;
                        }
                }
                if (diafound)
                {
                    // The factor of the chosen function scales all its results.
                    double factor = speciesgroup.StemFunctions[s].factor; //Use this factor to adjust the regression calculations if the MCFactor
                    //and StemTypeFactor (stem type concept) are present and correct. Should be 1.0 if conditions are not met.

                    //Apply the correct regression function!
                    //Check which of these two situations (Functiontype is decided in the Settingsfile)
                    if (speciesgroup.StemFunctions[s].function == "Marklund1-Tall") // MKS regression function or BkS-version 1
                    {
                        Marklund1PineStem(stemclass, speciesgroup, Biomass, factor);
                    }
                    else if (speciesgroup.StemFunctions[s].function == "Marklund1-Gran")
                    {
                        Marklund1SpruceStem(stemclass, speciesgroup, Biomass, factor);
                    }
                    else if (speciesgroup.StemFunctions[s].function == "Marklund1-Bjork")
                    {
                        Marklund1BirchStem(stemclass, speciesgroup, Biomass, factor);
                    }
                    else if (speciesgroup.StemFunctions[s].function == "Marklund2-Tall")
                    {
                        Marklund2PineStem(stemclass, speciesgroup, Biomass, factor);
                    }
                    else if (speciesgroup.StemFunctions[s].function == "Marklund2-Gran")
                    {
                        Marklund2SpruceStem(stemclass, speciesgroup, Biomass, factor);
                    }
                    else if (speciesgroup.StemFunctions[s].function == "Marklund2-Bjork")
                    {
                        Marklund2BirchStem(stemclass, speciesgroup, Biomass, factor);
                    }
                    else if (speciesgroup.StemFunctions[s].function == "Repola2007-Tall")
                    {
                        Repola1PineStem(stemclass, speciesgroup, Biomass, factor);
                    }
                    else if (speciesgroup.StemFunctions[s].function == "Repola2007-Gran")
                    {
                        Repola1SpruceStem(stemclass, speciesgroup, Biomass, factor);
                    }
                    else if (speciesgroup.StemFunctions[s].function == "Repola2007-Bjork")
                    {
                        Repola1BirchStem(stemclass, speciesgroup, Biomass, factor);
                    }
                    else if (speciesgroup.StemFunctions[s].function == "Repola2008-Bjork")
                    {
                        Repola2BirchStem(stemclass, speciesgroup, Biomass, factor);
                    }
                    else if (speciesgroup.StemFunctions[s].function == "Repola2009-Tall")
                    {
                        Repola2PineStem(stemclass, speciesgroup, Biomass, factor);
                    }
                    else if (speciesgroup.StemFunctions[s].function == "Repola2009-Gran")
                    {
                        Repola2SpruceStem(stemclass, speciesgroup, Biomass, factor);
                    }
                    else if (speciesgroup.StemFunctions[s].function == "Elfving2017-Contorta")
                    {
                        Elfving2017ContortaStem(stemclass, speciesgroup, Biomass, factor);
                    }
                }
                s = 0;
                diafound = false;
                // Here the lower bound is exclusive: with thresholds 0 and 150, DBH 149 uses the
                // first function, DBH 151 the second, and DBH 150 exactly matches neither.
                for (s = 0; s < speciesgroup.StumpFunctions.Count; s++)
                {
                    if (s == speciesgroup.StumpFunctions.Count - 1)
                        if (stemclass.DBH > speciesgroup.StumpFunctions[s].fromdiameter) //Borde vara > annars skulle den ha störningar vid limitdiam, men borde kanske vara >=
                        {
                            diafound = true;
                            break;
                        } //we have a function use with fromdiameter
                    if (s < speciesgroup.StumpFunctions.Count - 1)
                        if (stemclass.DBH > speciesgroup.StumpFunctions[s].fromdiameter && stemclass.DBH < speciesgroup.StumpFunctions[s + 1].fromdiameter)
                        {
                            diafound = true;
                            break;
                        }
                }
                if (diafound)
                {
                    double factor = speciesgroup.StumpFunctions[s].factor; //Use this factor to adjust the regression calculations if the MCFactor
                    //and StemTypeFactor (stem type concept) are present and correct. Should be 1.0 if conditions are not met.

                    //Apply the correct regression function!
                    //Check which of these two situations (Functiontype is decided in the Settingsfile)

                    if (speciesgroup.StumpFunctions[s].function == "Marklund1-Tall") // MKS regression function or BkS-version 1
                    {
                        Marklund1PineStump(stemclass, Biomass, factor);
                    }
                    else if (speciesgroup.StumpFunctions[s].function == "Marklund1-Gran")
                    {
                        Marklund1SpruceStump(stemclass, Biomass, factor);
                    }
                    else if (speciesgroup.StumpFunctions[s].function == "Marklund2-Tall")
                    {
                        Marklund2PineStump(stemclass, Biomass, factor);
                    }
                    else if (speciesgroup.StumpFunctions[s].function == "Marklund2-Gran")
                    {
                        Marklund2SpruceStump(stemclass, Biomass, factor);
                    }
                    else if (speciesgroup.StumpFunctions[s].function == "Repola2007-Tall")
                    {
                        Repola1PineStump(stemclass, Biomass, factor);
                    }
                    else if (speciesgroup.StumpFunctions[s].function == "Repola2007-Gran")
                    {
                        Repola1SpruceStump(stemclass, Biomass, factor);
                    }
                    else if (speciesgroup.StumpFunctions[s].function == "Repola2007-Bjork")
                    {
                        Repola1BirchStump(stemclass, Biomass, factor);
                    }
                    else if (speciesgroup.StumpFunctions[s].function == "Repola2008-Bjork")
                    {
                        Repola2BirchStump(stemclass, Biomass, factor);
                    }
                    else if (speciesgroup.StumpFunctions[s].function == "Repola2009-Tall")
                    {
                        Repola2PineStump(stemclass, Biomass, factor);
                    }
                    else if (speciesgroup.StumpFunctions[s].function == "Repola2009-Gran")
                    {
                        Repola2SpruceStump(stemclass, Biomass, factor);
                    }
                }

                return Biomass;
            }

            /// <summary>
            /// Turns one request into text. It sums the selected dry-mass fractions and converts
            /// them to the requested quantity, or returns a StemInfo value such as height or site
            /// index. Unknown quantities give 0 and unknown titles an empty string.
            /// </summary>
            private string GetRequestedResult(BiomassClass biomass, SpeciesGroupClass speciesgroup, StemClass stemclass, ResultRequest rr, XElement stem)
            {
                // For Haulable subsets this becomes HarvestingPrognose, applied to residue
                // fractions but not to included products.
                double residuefactor = 1.0; //Factor for element of stem that is not harvested.
                double result = 0;

                if (rr.rrtype == "StemBiomass")
                {
                    //Calculate from HarvestingPrognose values in settings and MC values
                    if (rr.stemsubset == ResultRequest.StemSubset.Haulable | rr.stemsubset == ResultRequest.StemSubset.Haulable_BioEnergyAdapted)
                        residuefactor = speciesgroup.HarvestingPrognose;

                    // Weights and energies are rounded to 3 decimals, volumes to 5 and moisture to
                    // 1.
                    if (rr.quantity == "Dry weight")
                    {
                        if (rr.needles == true) result += biomass.DMNeedles * residuefactor;
                        if (rr.branches == true) result += biomass.DMBranches * residuefactor;
                        if (rr.topabove50 == true) result += biomass.DMTopAbove50 * residuefactor;
                        if (rr.stemresiduebelow50 == true) result += biomass.DMStemResidueBelow50 * residuefactor;
                        // Included products are always counted at full mass.
                        if (rr.includedproducts == true) result += biomass.DMIncludedProducts;
                        result = Math.Round(result, 3);
                    }
                    else if (rr.quantity == "Fresh weight")
                    {
                        // Fresh weight is dry mass divided by the dry share: 10 kgDM at 50 percent
                        // moisture gives 20 kgFM.
                        if (rr.needles == true) result += (biomass.DMNeedles * residuefactor) / (1 - (speciesgroup.MCNeedle / 100));
                        if (rr.branches == true) result += (biomass.DMBranches * residuefactor) / (1 - (speciesgroup.MCBranch / 100));
                        if (rr.topabove50 == true) result += (biomass.DMTopAbove50 * residuefactor) / (1 - (speciesgroup.MCTopStem / 100));
                        if (rr.stemresiduebelow50 == true) result += (biomass.DMStemResidueBelow50 * residuefactor) / (1 - (speciesgroup.MCStem / 100));
                        if (rr.includedproducts == true) result += biomass.DMIncludedProducts / (1 - (speciesgroup.MCStem / 100));
                        result = Math.Round(result, 3);
                    }
                    else if (rr.quantity == "Energy dry")
                    {
                        // Example: 10 kgDM at heat value 19.2 gives 192 / 3.6 = 53.333.
                        if (rr.needles == true) result += biomass.DMNeedles * residuefactor * speciesgroup.HVNeedle / 3.6;
                        if (rr.branches == true) result += biomass.DMBranches * residuefactor * speciesgroup.HVBranch / 3.6;
                        if (rr.topabove50 == true) result += biomass.DMTopAbove50 * residuefactor * speciesgroup.HVTopStem / 3.6;
                        if (rr.stemresiduebelow50 == true) result += biomass.DMStemResidueBelow50 * residuefactor * speciesgroup.HVStem / 3.6;
                        if (rr.includedproducts == true) result += biomass.DMIncludedProducts * speciesgroup.HVStem / 3.6;
                        result = Math.Round(result, 3);
                    }
                    else if (rr.quantity == "Energy fresh")
                    {
                        // Evaporating the water lowers the heat value by 2.45 times water per dry
                        // mass: at 50 percent this is 19.2 - 2.45 = 16.75, so 10 kgDM give 46.528.
                        if (rr.needles == true) result += biomass.DMNeedles * residuefactor * (speciesgroup.HVNeedle - (2.45 * speciesgroup.MCNeedle / (100 - speciesgroup.MCNeedle))) / 3.6;
                        if (rr.branches == true) result += biomass.DMBranches * residuefactor * (speciesgroup.HVBranch - (2.45 * speciesgroup.MCBranch / (100 - speciesgroup.MCBranch))) / 3.6;
                        if (rr.topabove50 == true) result += biomass.DMTopAbove50 * residuefactor * (speciesgroup.HVTopStem - (2.45 * speciesgroup.MCTopStem / (100 - speciesgroup.MCTopStem))) / 3.6;
                        if (rr.stemresiduebelow50 == true) result += biomass.DMStemResidueBelow50 * residuefactor * (speciesgroup.HVStem - (2.45 * speciesgroup.MCStem / (100 - speciesgroup.MCStem))) / 3.6;
                        if (rr.includedproducts == true) result += biomass.DMIncludedProducts * (speciesgroup.HVStem - (2.45 * speciesgroup.MCStem / (100 - speciesgroup.MCStem))) / 3.6;
                        result = Math.Round(result, 3);
                    }
                    else if (rr.quantity == "Solid volume")
                    {
                        // Solid volume is dry mass over dry density: 10 kgDM at 400 gives 0.025.
                        if (rr.needles == true) result += (biomass.DMNeedles * residuefactor) / (speciesgroup.DDNeedle);
                        if (rr.branches == true) result += (biomass.DMBranches * residuefactor) / (speciesgroup.DDBranch);
                        if (rr.topabove50 == true) result += (biomass.DMTopAbove50 * residuefactor) / (speciesgroup.DDTopStem);
                        if (rr.stemresiduebelow50 == true) result += (biomass.DMStemResidueBelow50 * residuefactor) / (speciesgroup.DDStem);
                        if (rr.includedproducts == true) result += (biomass.DMIncludedProducts) / (speciesgroup.DDStem); //included products actually always has 100%  DD
                        result = Math.Round(result, 5);
                    }
                    else if (rr.quantity == "Chip volume")
                    {
                        // Chip volume divides the solid volume by ChipSVF: 0.025 at 0.4 gives
                        // 0.0625.
                        if (rr.needles == true) result += ((biomass.DMNeedles * residuefactor) / (speciesgroup.DDNeedle)) / speciesgroup.ChipSVF;
                        if (rr.branches == true) result += ((biomass.DMBranches * residuefactor) / (speciesgroup.DDBranch)) / speciesgroup.ChipSVF;
                        if (rr.topabove50 == true) result += ((biomass.DMTopAbove50 * residuefactor) / (speciesgroup.DDTopStem)) / speciesgroup.ChipSVF;
                        if (rr.stemresiduebelow50 == true) result += ((biomass.DMStemResidueBelow50 * residuefactor) / (speciesgroup.DDStem)) / speciesgroup.ChipSVF;
                        if (rr.includedproducts == true) result += ((biomass.DMIncludedProducts) / (speciesgroup.DDStem)) / speciesgroup.ChipSVF; //included products actually always has 100%  DD
                        result = Math.Round(result, 5);
                    }
                    else if (rr.quantity == "Moisture content")
                    {
                        //Return "wet water" in percent of fresh weight for all fractions harvested
                        double mcfreshweight = 0;
                        // Water is summed as dry mass × MC / (100 - MC). Example: 10 kgDM at 50
                        // percent (10 water) and 10 kgDM at 20 percent (2.5 water) give 12.5 /
                        // 32.5 = 38.5 percent.
                        double massfreshweight = 0;
                        if (rr.needles == true)
                        {
                            massfreshweight += biomass.DMNeedles * residuefactor; //the amount of this fraction drymatter
                            mcfreshweight += ((biomass.DMNeedles * residuefactor) * (speciesgroup.MCNeedle / (100 - speciesgroup.MCNeedle)));
                        }
                        if (rr.branches == true)
                        {
                            massfreshweight += biomass.DMBranches * residuefactor; //the amount of this fraction drymatter
                            mcfreshweight += ((biomass.DMBranches * residuefactor) * (speciesgroup.MCBranch / (100 - speciesgroup.MCBranch)));
                        }
                        if (rr.topabove50 == true)
                        {
                            massfreshweight += biomass.DMTopAbove50 * residuefactor; //the amount of this fraction drymatter
                            mcfreshweight += ((biomass.DMTopAbove50 * residuefactor) * (speciesgroup.MCTopStem / (100 - speciesgroup.MCTopStem)));
                        }
                        if (rr.stemresiduebelow50 == true)
                        {
                            massfreshweight += biomass.DMStemResidueBelow50 * residuefactor; //the amount of this fraction drymatter
                            mcfreshweight += ((biomass.DMStemResidueBelow50 * residuefactor) * (speciesgroup.MCStem / (100 - speciesgroup.MCStem)));
                        }
                        if (rr.includedproducts == true)
                        {
                            massfreshweight += biomass.DMIncludedProducts; //the amount of this fraction drymatter
                            mcfreshweight += (biomass.DMIncludedProducts * (speciesgroup.MCStem / (100 - speciesgroup.MCStem)));
                        }
                        // No dry mass gives 0 rather than dividing by zero.
                        if (massfreshweight > 0)
                        {
                            result = (mcfreshweight / (mcfreshweight + massfreshweight)) * 100;
                        }
                        else
                        {
                            result = 0;
                        }

                        result = Math.Round(result, 1);
                    }
                    // Formatted with the thread culture, which uses "." as decimal separator.
                    return result.ToString();
                }
                else if (rr.rrtype == "StumpBiomass")
                {
                    // Stump results use the stump and root fractions with their own moisture,
                    // density and heat values, with no harvest share.
                    if (rr.quantity == "Dry weight")
                    {
                        if (rr.stumpcore == true) result += biomass.DMStumpCore;
                        if (rr.roots == true) result += biomass.DMRoots;
                        result = Math.Round(result, 3);
                    }
                    else if (rr.quantity == "Fresh weight")
                    {
                        if (rr.stumpcore == true) result += biomass.DMStumpCore / (1 - (speciesgroup.MCStump / 100));
                        if (rr.roots == true) result += biomass.DMRoots / (1 - (speciesgroup.MCRoot / 100));
                        result = Math.Round(result, 3);
                    }
                    else if (rr.quantity == "Energy dry")
                    {
                        if (rr.stumpcore == true) result += biomass.DMStumpCore * speciesgroup.HVStump / 3.6;
                        if (rr.roots == true) result += biomass.DMRoots * speciesgroup.HVRoot / 3.6;
                        result = Math.Round(result, 3);
                    }
                    else if (rr.quantity == "Energy fresh")
                    {
                        if (rr.stumpcore == true) result += biomass.DMStumpCore * (speciesgroup.HVStump - (2.45 * speciesgroup.MCStump / (100 - speciesgroup.MCStump))) / 3.6;
                        if (rr.roots == true) result += biomass.DMRoots * (speciesgroup.HVRoot - (2.45 * speciesgroup.MCRoot / (100 - speciesgroup.MCRoot))) / 3.6;
                        result = Math.Round(result, 3);
                    }
                    else if (rr.quantity == "Solid volume")
                    {
                        if (rr.stumpcore == true) result += (biomass.DMStumpCore) / (speciesgroup.DDStump);
                        if (rr.roots == true) result += (biomass.DMRoots) / (speciesgroup.DDRoot);
                        result = Math.Round(result, 5);
                    }
                    else if (rr.quantity == "Chip volume")
                    {
                        if (rr.stumpcore == true) result += ((biomass.DMStumpCore) / (speciesgroup.DDStump)) / speciesgroup.ChipSVF;
                        if (rr.roots == true) result += ((biomass.DMRoots) / (speciesgroup.DDRoot)) / speciesgroup.ChipSVF;
                        result = Math.Round(result, 5);
                    }
                    else if (rr.quantity == "Moisture content")
                    {
                        //Return "wet water" in percent of fresh weight for all fractions harvested

                        double mcfreshweight = 0;
                        double massfreshweight = 0;
                        if (rr.stumpcore == true)
                        {
                            massfreshweight += biomass.DMStumpCore; //the amount of this fraction drymatter
                            mcfreshweight += ((biomass.DMStumpCore) * (speciesgroup.MCStump / (100 - speciesgroup.MCStump)));
                        }
                        if (rr.roots == true)
                        {
                            massfreshweight += biomass.DMRoots; //the amount of this fraction drymatter
                            mcfreshweight += ((biomass.DMRoots) * (speciesgroup.MCRoot / (100 - speciesgroup.MCRoot)));
                        }
                        if (massfreshweight > 0)
                        {
                            result = (mcfreshweight / (mcfreshweight + massfreshweight)) * 100;
                        }
                        else
                        {
                            result = 0;
                        }

                        result = Math.Round(result, 1);
                    }
                    return result.ToString();
                }
                else if (rr.rrtype == "StemInfo")
                {
                    // StemInfo values come from the StemClass or from the computed biomass.
                    if (rr.title == "TreeHeight")
                        return Convert.ToString(Math.Round(stemclass.Height, 1));
                    else if (rr.title == "DominantHeight")
                    {
                        // The letter gives the species of the site index: T when SIPine is set, G
                        // otherwise.
                        if (stemclass.SIPine)
                            return "T" + stemclass.SiteIndex.ToString();
                        else
                            return "G" + stemclass.SiteIndex.ToString();
                    }
                    else if (rr.title == "HeightToCrown")
                        return Convert.ToString(Math.Round(stemclass.HCR, 1));
                    else if (rr.title == "DBHCorrected")
                        return Convert.ToString(stemclass.DBH);
                    else if (rr.title == "NoTop" && stemclass.ProcessingCategory == StemClass.ProcessingCategories.SingleTreeProcessing)
                        return stemclass.NoTop.ToString().ToLower();
                    else if (rr.title == "StemJoined")
                        return stemclass.Joined.ToString().ToLower();
                    else if (rr.title == "EstimatedTop")
                    {
                        // The top estimate always includes both top fractions, without harvest
                        // share.
                        if (rr.quantity == "Dry weight")
                        {
                            result += biomass.DMTopAbove50;
                            result += biomass.DMStemResidueBelow50;
                            result = Math.Round(result, 3);
                        }
                        else if (rr.quantity == "Fresh weight")
                        {
                            result += biomass.DMTopAbove50 / (1 - (speciesgroup.MCTopStem / 100));
                            result += biomass.DMStemResidueBelow50 / (1 - (speciesgroup.MCStem / 100));
                            result = Math.Round(result, 3);
                        }
                        else if (rr.quantity == "Energy dry")
                        {
                            result += biomass.DMTopAbove50 * speciesgroup.HVTopStem / 3.6;
                            result += biomass.DMStemResidueBelow50 * speciesgroup.HVStem / 3.6;
                            result = Math.Round(result, 3);
                        }
                        else if (rr.quantity == "Energy fresh")
                        {
                            result += biomass.DMTopAbove50 * (speciesgroup.HVTopStem - (2.45 * speciesgroup.MCTopStem / (100 - speciesgroup.MCTopStem))) / 3.6;
                            result += biomass.DMStemResidueBelow50 * (speciesgroup.HVStem - (2.45 * speciesgroup.MCStem / (100 - speciesgroup.MCStem))) / 3.6;
                            result = Math.Round(result, 3);
                        }
                        else if (rr.quantity == "Solid volume on bark")
                        {
                            // Uses the title's own quantity text "Solid volume on bark".
                            result += (biomass.DMTopAbove50 / speciesgroup.DDTopStem);
                            result += (biomass.DMStemResidueBelow50 / speciesgroup.DDStem);
                            result = Math.Round(result, 5);
                        }
                        else if (rr.quantity == "Chip volume")
                        {
                            result += (biomass.DMTopAbove50 / speciesgroup.DDTopStem / speciesgroup.ChipSVF);
                            result += (biomass.DMStemResidueBelow50 / speciesgroup.DDStem / speciesgroup.ChipSVF);
                            result = Math.Round(result, 5);
                        }
                        else if (rr.quantity == "Moisture content")
                        {
                            //Return "wet water" in percent of fresh weight for all fractions harvested
                            double mcfreshweight = 0;
                            double massfreshweight = 0;

                            massfreshweight += biomass.DMTopAbove50; //the amount of this fraction drymatter
                            mcfreshweight += ((biomass.DMTopAbove50) * (speciesgroup.MCTopStem / (100 - speciesgroup.MCTopStem)));


                            massfreshweight += biomass.DMStemResidueBelow50; //the amount of this fraction drymatter
                            mcfreshweight += ((biomass.DMStemResidueBelow50) * (speciesgroup.MCStem / (100 - speciesgroup.MCStem)));

                            if (massfreshweight > 0)
                            {
                                result = (mcfreshweight / (mcfreshweight + massfreshweight)) * 100;
                            }
                            else
                            {
                                result = 0;
                            }

                            result = Math.Round(result, 1);
                        }
                        return result.ToString();
                    }
                    else if (rr.title == "EstimatedStem")
                    {
                        // Volume comes from the stem's DBH class, so only stems given a class
                        // index get a nonzero value.
                        double Vob = 0;
                        if (speciesgroup.StemValuesListIndex >= 0 & stemclass.StemValuesIndex >= 0) Vob = StemValuesList[speciesgroup.StemValuesListIndex].StemDefaultValues[stemclass.StemValuesIndex].VolumeOBLastCut;
                        // Class volume times stem density gives the dry mass used by the other
                        // quantities.
                        double vdens = Vob * speciesgroup.DDStem;
                        if (rr.quantity == "Dry weight")
                        {
                            result = vdens;
                            result = Math.Round(result, 3);
                        }
                        else if (rr.quantity == "Fresh weight")
                        {
                            result += vdens / (1 - (speciesgroup.MCStem / 100));
                            result = Math.Round(result, 3);
                        }
                        else if (rr.quantity == "Energy dry")
                        {
                            result += vdens * speciesgroup.HVStem / 3.6;
                            result = Math.Round(result, 3);
                        }
                        else if (rr.quantity == "Energy fresh")
                        {
                            result += vdens * (speciesgroup.HVStem - (2.45 * speciesgroup.MCStem / (100 - speciesgroup.MCStem))) / 3.6;
                            result = Math.Round(result, 3);
                        }
                        else if (rr.quantity == "Solid volume on bark")
                        {
                            result += Vob;
                            result = Math.Round(result, 5);
                        }
                        else if (rr.quantity == "Solid volume under bark")
                        {
                            if (speciesgroup.StemValuesListIndex >= 0 & stemclass.StemValuesIndex >= 0) result += StemValuesList[speciesgroup.StemValuesListIndex].StemDefaultValues[stemclass.StemValuesIndex].VolumeUBLastCut;
                            result = Math.Round(result, 5);
                        }
                        else if (rr.quantity == "Chip volume")
                        {
                            result += (Vob / speciesgroup.ChipSVF);
                            result = Math.Round(result, 5);
                        }
                        else if (rr.quantity == "Moisture content")
                        {
                            //Return "wet water" in percent of fresh weight for all fractions harvested
                            double mcfreshweight = 0;
                            double massfreshweight = 0;

                            massfreshweight += vdens; //the amount of this fraction drymatter
                            mcfreshweight += (vdens * (speciesgroup.MCStem / (100 - speciesgroup.MCStem)));


                            if (massfreshweight > 0)
                            {
                                result = (mcfreshweight / (mcfreshweight + massfreshweight)) * 100;
                            }
                            else
                            {
                                result = 0;
                            }

                            result = Math.Round(result, 1);
                        }
                        return result.ToString();
                    }
                    else if (rr.title == "ProcessedStem")
                    {
                        // Uses the measured log volumes instead of class values.
                        double Vob = stemclass.VolumeOBLastCut;
                        double vdens = Vob * speciesgroup.DDStem;
                        if (rr.quantity == "Dry weight")
                        {
                            result = vdens;
                            result = Math.Round(result, 3);
                        }
                        else if (rr.quantity == "Fresh weight")
                        {
                            result += vdens / (1 - (speciesgroup.MCStem / 100));
                            result = Math.Round(result, 3);
                        }
                        else if (rr.quantity == "Energy dry")
                        {
                            result += vdens * speciesgroup.HVStem / 3.6;
                            result = Math.Round(result, 3);
                        }
                        else if (rr.quantity == "Energy fresh")
                        {
                            result += vdens * (speciesgroup.HVStem - (2.45 * speciesgroup.MCStem / (100 - speciesgroup.MCStem))) / 3.6;
                            result = Math.Round(result, 3);
                        }
                        else if (rr.quantity == "Solid volume on bark")
                        {
                            result += Vob;
                            result = Math.Round(result, 5);
                        }
                        else if (rr.quantity == "Solid volume under bark")
                        {
                            result += stemclass.VolumeUBLastCut;
                            result = Math.Round(result, 5);
                        }
                        else if (rr.quantity == "Chip volume")
                        {
                            result += (Vob / speciesgroup.ChipSVF);
                            result = Math.Round(result, 5);
                        }
                        else if (rr.quantity == "Moisture content")
                        {
                            //Return "wet water" in percent of fresh weight for all fractions harvested
                            double mcfreshweight = 0;
                            double massfreshweight = 0;

                            massfreshweight += vdens; //the amount of this fraction drymatter
                            mcfreshweight += (vdens * (speciesgroup.MCStem / (100 - speciesgroup.MCStem)));


                            if (massfreshweight > 0)
                            {
                                result = (mcfreshweight / (mcfreshweight + massfreshweight)) * 100;
                            }
                            else
                            {
                                result = 0;
                            }

                            result = Math.Round(result, 1);
                        }
                        return result.ToString();
                    }
                    else if (rr.title == "Warnings")
                    {
                        // Trailing newlines are trimmed, so the last warning has no line break
                        // after it.
                        if (stemclass.Warning != "")
                            return stemclass.Warning.TrimEnd(Environment.NewLine.ToCharArray());
                        else
                            return stemclass.Warning;
                    }
                    else return "";
                }

                // Reached only for an unknown rrtype.
                return "";
            }

            /// <summary>
            /// Replaces the stem's BRINEZAResults. A missing Extension is created after the first
            /// existing element among StemCode, StemCoordinates and ProcessingCategory, to keep
            /// schema order. With null results, any old results are removed and nothing is added.
            /// Returns false if no anchor element exists.
            /// </summary>
            private bool WriteResults(XElement results, XElement stem)
            {
                // A null stem writes nothing and returns false.
                if (stem != null)
                {
                    XNamespace ns = stem.Name.Namespace;
                    //Ta bort eventuellt existerande BRINEZAResults
                    if (stem.Element(ns + "Extension") == null)
                    {
                        // An Extension is only created when there are results to add.
                        if (results != null)
                        {
                            if (stem.Element(ns + "StemCode") != null)
                                stem.Element(ns + "StemCode").AddAfterSelf(new XElement(ns + "Extension"));
                            else if (stem.Element(ns + "StemCoordinates") != null)
                                stem.Element(ns + "StemCoordinates").AddAfterSelf(new XElement(ns + "Extension"));
                            else if (stem.Element(ns + "ProcessingCategory") != null)
                                stem.Element(ns + "ProcessingCategory").AddAfterSelf(new XElement(ns + "Extension"));
                            else
                                return false;
                        }
                    }
                    else if (stem.Element(ns + "Extension").Element(ns + "BRINEZAResults") != null)
                        stem.Element(ns + "Extension").Element(ns + "BRINEZAResults").Remove();

                    // Adds the new results into the existing or newly created Extension.
                    if (results != null)
                        stem.Element(ns + "Extension").Add(results);
                }

                else return false;

                return true;
            }

            /// <summary>
            /// Maps a request to its unit text. Biomass requests use their quantity; StemInfo
            /// requests use the quantity or, for heights, the title.
            /// </summary>
            private string GetUnit(ResultRequest rr)
            {
                if (rr.rrtype == "StemBiomass" || rr.rrtype == "StumpBiomass")
                {
                    if (rr.quantity == "Dry weight")
                        return "kgDM";
                    else if (rr.quantity == "Fresh weight")
                        return "kgFM";
                    else if (rr.quantity == "Energy dry")
                        return "kWh(dry)";
                    else if (rr.quantity == "Energy fresh")
                        return "kWh(fresh)";
                    else if (rr.quantity == "Solid volume")
                        return "m3solid";
                    else if (rr.quantity == "Chip volume")
                        return "m3loose";
                    else if (rr.quantity == "Moisture content")
                        return "%";
                    else if (rr.quantity == "Solid volume on bark")
                        return "m3sob";
                    else if (rr.quantity == "Solid volume under bark")
                        return "m3sub";
                    else
                        return "";
                }
                else
                {
                    // A title containing "Estimated" with an on-bark volume gets "m3sobEstimated".
                    if (rr.quantity == "Dry weight")
                        return "kgDM";
                    else if (rr.quantity == "Fresh weight")
                        return "kgFM";
                    else if (rr.quantity == "Energy dry")
                        return "kWh(dry)";
                    else if (rr.quantity == "Energy fresh")
                        return "kWh(fresh)";

                    else if (rr.quantity == "Chip volume")
                        return "m3loose";
                    else if (rr.quantity == "Moisture content")
                        return "%";
                    else if (rr.title.Contains("Estimated") && rr.quantity == "Solid volume on bark")
                        return "m3sobEstimated";
                    else if (rr.title.Contains("Estimated") && rr.quantity == "Solid volume under bark")
                        return "m3subEstimated";
                    else if (rr.quantity == "Solid volume on bark")
                        return "m3sob";
                    else if (rr.quantity == "Solid volume under bark")
                        return "m3sub";
                    else if (rr.title == "TreeHeight")
                        return "cm";
                    else if (rr.title == "HeightToCrown")
                        return "cm";
                    else if (rr.title == "DominantHeight")
                        return "m";
                    else
                        return "";
                }
            }

            //metoder för varje regressionsfunktion
            private void Marklund1PineStem(StemClass stemclass, SpeciesGroupClass speciesgroup, BiomassClass biomass, double factor)
            {
                // Crown share stays 1 unless the stem has no top.
                double crownshare = 1;
                // Negative function results are clamped to 0 in every fraction.
                biomass.DMNeedles = MarklundT18(stemclass) * factor;
                if (biomass.DMNeedles < 0)
                    biomass.DMNeedles = 0;

                // The needle mass is subtracted from the summed branch results, so needles are
                // counted only once.
                biomass.DMBranches = MarklundT14(stemclass) * factor + MarklundT22(stemclass) * factor - biomass.DMNeedles;
                if (biomass.DMBranches < 0)
                    biomass.DMBranches = 0;
                //Add included products
                foreach (int pk in IncludedProducts)
                {
                    // Logs of included products add their on-bark volume times stem density as dry
                    // mass.
                    foreach (LogClass logclass in stemclass.Logs)
                    {
                        if (pk == logclass.ProductKey)
                            biomass.DMIncludedProducts += logclass.Volume * speciesgroup.DDStem;
                    }
                }
                // A stem without top has no top fractions, and branches and needles are scaled to
                // the crown part below the last cut.
                if (stemclass.NoTop)
                {
                    biomass.DMTopAbove50 = 0;
                    biomass.DMStemResidueBelow50 = 0;
                    // Example: Height 2000, crown base 1000 and last cut 1400 give 400 / 1000 =
                    // 0.4. A cut below the crown base gives 0.
                    crownshare = (stemclass.HPW - stemclass.HCR) / (stemclass.Height - stemclass.HCR);
                    if (crownshare < 0) crownshare = 0;
                    biomass.DMBranches = biomass.DMBranches * crownshare;
                    biomass.DMNeedles = biomass.DMNeedles * crownshare;
                }
                else
                {
                    // With a top, TopCone gives the two top fractions using the top-stem and stem
                    // densities.
                    biomass.DMTopAbove50 = TopCone(stemclass, speciesgroup.DDTopStem, true); //over 50 %
                    biomass.DMStemResidueBelow50 = TopCone(stemclass, speciesgroup.DDStem, false); //Under 50 %
                }
            }
            private void Marklund1PineStump(StemClass stemclass, BiomassClass biomass, double factor)
            {
                // Stump core and roots are computed separately, each scaled by the factor and
                // clamped at 0.
                biomass.DMStumpCore = MarklundT28(stemclass) * factor;
                if (biomass.DMStumpCore < 0)
                    biomass.DMStumpCore = 0;
                biomass.DMRoots = MarklundT31(stemclass) * factor;
                if (biomass.DMRoots < 0)
                    biomass.DMRoots = 0;
            }
            private void Marklund1SpruceStem(StemClass stemclass, SpeciesGroupClass speciesgroup, BiomassClass biomass, double factor)
            {
                double crownshare = 1;
                // Same steps as the pine method with the spruce functions.
                biomass.DMNeedles = MarklundG16(stemclass) * factor;
                if (biomass.DMNeedles < 0)
                    biomass.DMNeedles = 0;

                biomass.DMBranches = MarklundG12(stemclass) * factor + MarklundG20(stemclass) * factor - biomass.DMNeedles;
                if (biomass.DMBranches < 0)
                    biomass.DMBranches = 0;
                //Add included products Included products are always given as solid volume. (So need to convert them back to weight).
                foreach (int pk in IncludedProducts)
                {
                    foreach (LogClass logclass in stemclass.Logs)
                    {
                        if (pk == logclass.ProductKey)
                            biomass.DMIncludedProducts += logclass.Volume * speciesgroup.DDStem;
                    }
                }
                if (stemclass.NoTop)
                {
                    biomass.DMTopAbove50 = 0;
                    biomass.DMStemResidueBelow50 = 0;
                    crownshare = (stemclass.HPW - stemclass.HCR) / (stemclass.Height - stemclass.HCR);
                    if (crownshare < 0) crownshare = 0;
                    biomass.DMBranches = biomass.DMBranches * crownshare;
                    biomass.DMNeedles = biomass.DMNeedles * crownshare;
                }
                else
                {
                    biomass.DMTopAbove50 = TopCone(stemclass, speciesgroup.DDTopStem, true); //over 50 %
                    biomass.DMStemResidueBelow50 = TopCone(stemclass, speciesgroup.DDStem, false); //Under 50 %
                }
            }
            private void Marklund1SpruceStump(StemClass stemclass, BiomassClass biomass, double factor)
            {
                biomass.DMStumpCore = MarklundG26(stemclass) * factor;
                if (biomass.DMStumpCore < 0)
                    biomass.DMStumpCore = 0;
                biomass.DMRoots = MarklundG28(stemclass) * factor;
                if (biomass.DMRoots < 0)
                    biomass.DMRoots = 0;
            }
            private void Marklund1BirchStem(StemClass stemclass, SpeciesGroupClass speciesgroup, BiomassClass biomass, double factor)
            {
                double crownshare = 1;
                // Branches are the sum of two functions; this method does not set DMNeedles.
                biomass.DMBranches = MarklundB12(stemclass, NKO) * factor + MarklundB16(stemclass) * factor;
                if (biomass.DMBranches < 0)
                    biomass.DMBranches = 0;

                foreach (int pk in IncludedProducts)
                {
                    foreach (LogClass logclass in stemclass.Logs)
                    {
                        if (pk == logclass.ProductKey)
                            biomass.DMIncludedProducts += logclass.Volume * speciesgroup.DDStem;
                    }
                }
                if (stemclass.NoTop)
                {
                    biomass.DMTopAbove50 = 0;
                    biomass.DMStemResidueBelow50 = 0;
                    crownshare = (stemclass.HPW - stemclass.HCR) / (stemclass.Height - stemclass.HCR);
                    if (crownshare < 0)
                        crownshare = 0;
                    biomass.DMBranches = biomass.DMBranches * crownshare;
                    biomass.DMNeedles = biomass.DMNeedles * crownshare;
                }
                else
                {
                    biomass.DMTopAbove50 = TopCone(stemclass, speciesgroup.DDTopStem, true); //over 50 %
                    biomass.DMStemResidueBelow50 = TopCone(stemclass, speciesgroup.DDStem, false); //Under 50 %
                }
            }
            private void Marklund2PineStem(StemClass stemclass, SpeciesGroupClass speciesgroup, BiomassClass biomass, double factor)
            {
                double crownshare = 1;
                // The Marklund2 functions also take NKO.
                biomass.DMNeedles = MarklundT19(stemclass, NKO) * factor;
                if (biomass.DMNeedles < 0)
                    biomass.DMNeedles = 0;

                // The mean height is passed divided by 1000.
                biomass.DMBranches = MarklundT15(stemclass, NKO) * factor + MarklundT23(stemclass, NKO, meanRT90H / 1000) * factor - biomass.DMNeedles;
                if (biomass.DMBranches < 0)
                    biomass.DMBranches = 0;
                //Add included products
                foreach (int pk in IncludedProducts)
                {
                    foreach (LogClass logclass in stemclass.Logs)
                    {
                        if (pk == logclass.ProductKey)
                            biomass.DMIncludedProducts += logclass.Volume * speciesgroup.DDStem;
                    }
                }
                if (stemclass.NoTop)
                {
                    biomass.DMTopAbove50 = 0;
                    biomass.DMStemResidueBelow50 = 0;
                    crownshare = (stemclass.HPW - stemclass.HCR) / (stemclass.Height - stemclass.HCR);
                    if (crownshare < 0) crownshare = 0;
                    biomass.DMBranches = biomass.DMBranches * crownshare;
                    biomass.DMNeedles = biomass.DMNeedles * crownshare;
                }
                else
                {
                    biomass.DMTopAbove50 = TopCone(stemclass, speciesgroup.DDTopStem, true); //over 50 %
                    biomass.DMStemResidueBelow50 = TopCone(stemclass, speciesgroup.DDStem, false); //Under 50 %
                }
            }

            private void Marklund2PineStump(StemClass stemclass, BiomassClass biomass, double factor)
            {
                // The pine stump core also uses PineAge from the latitude band.
                biomass.DMStumpCore = MarklundT29(stemclass, NKO, PineAge) * factor; //ok
                if (biomass.DMStumpCore < 0)
                    biomass.DMStumpCore = 0;
                biomass.DMRoots = MarklundT32(stemclass, NKO) * factor;
                if (biomass.DMRoots < 0)
                    biomass.DMRoots = 0;
            }
            private void Marklund2SpruceStem(StemClass stemclass, SpeciesGroupClass speciesgroup, BiomassClass biomass, double factor)
            {
                double crownshare = 1;
                // Same steps as Marklund1 spruce with the Marklund2 functions.
                biomass.DMNeedles = MarklundG17(stemclass) * factor;
                if (biomass.DMNeedles < 0)
                    biomass.DMNeedles = 0;

                biomass.DMBranches = MarklundG13(stemclass) * factor + MarklundG21(stemclass) * factor - biomass.DMNeedles;
                if (biomass.DMBranches < 0)
                    biomass.DMBranches = 0;
                //Add included products Included products are always given as solid volume. (So need to convert them back to weight).
                foreach (int pk in IncludedProducts)
                {
                    foreach (LogClass logclass in stemclass.Logs)
                    {
                        if (pk == logclass.ProductKey)
                            biomass.DMIncludedProducts += logclass.Volume * speciesgroup.DDStem;
                    }
                }
                if (stemclass.NoTop)
                {
                    biomass.DMTopAbove50 = 0;
                    biomass.DMStemResidueBelow50 = 0;
                    crownshare = (stemclass.HPW - stemclass.HCR) / (stemclass.Height - stemclass.HCR);
                    if (crownshare < 0) crownshare = 0;
                    biomass.DMBranches = biomass.DMBranches * crownshare;
                    biomass.DMNeedles = biomass.DMNeedles * crownshare;
                }
                else
                {
                    biomass.DMTopAbove50 = TopCone(stemclass, speciesgroup.DDTopStem, true); //over 50 %
                    biomass.DMStemResidueBelow50 = TopCone(stemclass, speciesgroup.DDStem, false); //Under 50 %
                }
            }

            private void Elfving2017ContortaStem(StemClass stemclass, SpeciesGroupClass speciesgroup, BiomassClass biomass, double factor)
            {
                double crownshare = 1;
                // Needles and branches come from separate functions, and nothing is subtracted.
                biomass.DMNeedles = ElfvingContortaNeedles(stemclass) * factor;
                if (biomass.DMNeedles < 0)
                    biomass.DMNeedles = 0;

                biomass.DMBranches = ElfvingContortaBranches(stemclass) * factor;
                if (biomass.DMBranches < 0)
                    biomass.DMBranches = 0;
                //Add included products Included products are always given as solid volume. (So need to convert them back to weight).
                foreach (int pk in IncludedProducts)
                {
                    foreach (LogClass logclass in stemclass.Logs)
                    {
                        if (pk == logclass.ProductKey)
                            biomass.DMIncludedProducts += logclass.Volume * speciesgroup.DDStem;
                    }
                }
                if (stemclass.NoTop)
                {
                    biomass.DMTopAbove50 = 0;
                    biomass.DMStemResidueBelow50 = 0;
                    crownshare = (stemclass.HPW - stemclass.HCR) / (stemclass.Height - stemclass.HCR);
                    if (crownshare < 0) crownshare = 0;
                    biomass.DMBranches = biomass.DMBranches * crownshare;
                    biomass.DMNeedles = biomass.DMNeedles * crownshare;
                }
                else
                {
                    biomass.DMTopAbove50 = TopCone(stemclass, speciesgroup.DDTopStem, true); //over 50 %
                    biomass.DMStemResidueBelow50 = TopCone(stemclass, speciesgroup.DDStem, false); //Under 50 %
                }
            }

            private void Marklund2SpruceStump(StemClass stemclass, BiomassClass biomass, double factor)
            {
                // The spruce stump core also uses NKO.
                biomass.DMStumpCore = MarklundG27(stemclass, NKO) * factor; //ok
                if (biomass.DMStumpCore < 0)
                    biomass.DMStumpCore = 0;
                biomass.DMRoots = MarklundG29(stemclass) * factor;
                if (biomass.DMRoots < 0)
                    biomass.DMRoots = 0;
            }
            private void Marklund2BirchStem(StemClass stemclass, SpeciesGroupClass speciesgroup, BiomassClass biomass, double factor)
            {
                double crownshare = 1;
                // Branches combine two functions, the second with NKO and the mean height divided
                // by 1000.
                biomass.DMBranches = MarklundB13(stemclass, NKO) * factor + MarklundB17(stemclass, NKO, meanRT90H / 1000) * factor;
                if (biomass.DMBranches < 0)
                    biomass.DMBranches = 0;

                foreach (int pk in IncludedProducts)
                {
                    foreach (LogClass logclass in stemclass.Logs)
                    {
                        if (pk == logclass.ProductKey)
                            biomass.DMIncludedProducts += logclass.Volume * speciesgroup.DDStem;
                    }
                }
                if (stemclass.NoTop)
                {
                    biomass.DMTopAbove50 = 0;
                    biomass.DMStemResidueBelow50 = 0;
                    crownshare = (stemclass.HPW - stemclass.HCR) / (stemclass.Height - stemclass.HCR);
                    if (crownshare < 0)
                        crownshare = 0;
                    biomass.DMBranches = biomass.DMBranches * crownshare;
                    biomass.DMNeedles = biomass.DMNeedles * crownshare;
                }
                else
                {
                    biomass.DMTopAbove50 = TopCone(stemclass, speciesgroup.DDTopStem, true); //over 50 %
                    biomass.DMStemResidueBelow50 = TopCone(stemclass, speciesgroup.DDStem, false); //Under 50 %
                }
            }
            private void Repola1PineStem(StemClass stemclass, SpeciesGroupClass speciesgroup, BiomassClass biomass, double factor)
            {
                double crownshare = 1;
                // The Repola methods add living and dead branches and keep needles separate.
                biomass.DMNeedles = Repola1PineNeedles(stemclass) * factor;
                if (biomass.DMNeedles < 0)
                    biomass.DMNeedles = 0;

                biomass.DMBranches = Repola1PineLivingBranches(stemclass) * factor + Repola1PineDeadBranches(stemclass) * factor;
                if (biomass.DMBranches < 0)
                    biomass.DMBranches = 0;
                //Add included products
                foreach (int pk in IncludedProducts)
                {
                    foreach (LogClass logclass in stemclass.Logs)
                    {
                        if (pk == logclass.ProductKey)
                            biomass.DMIncludedProducts += logclass.Volume * speciesgroup.DDStem;
                    }
                }
                if (stemclass.NoTop)
                {
                    biomass.DMTopAbove50 = 0;
                    biomass.DMStemResidueBelow50 = 0;
                    crownshare = (stemclass.HPW - stemclass.HCR) / (stemclass.Height - stemclass.HCR);
                    if (crownshare < 0)
                        crownshare = 0;
                    biomass.DMBranches = biomass.DMBranches * crownshare;
                    biomass.DMNeedles = biomass.DMNeedles * crownshare;
                }
                else
                {
                    biomass.DMTopAbove50 = TopCone(stemclass, speciesgroup.DDTopStem, true); //over 50 %
                    biomass.DMStemResidueBelow50 = TopCone(stemclass, speciesgroup.DDStem, false); //Under 50 %
                }
            }
            private void Repola1PineStump(StemClass stemclass, BiomassClass biomass, double factor)
            {
                // Calls the function overload with one argument; this method applies the factor
                // and the clamping.
                biomass.DMStumpCore = Repola1PineStump(stemclass) * factor;
                if (biomass.DMStumpCore < 0)
                    biomass.DMStumpCore = 0;
                biomass.DMRoots = Repola1PineRoots(stemclass) * factor;
                if (biomass.DMRoots < 0)
                    biomass.DMRoots = 0;
            }
            private void Repola1SpruceStem(StemClass stemclass, SpeciesGroupClass speciesgroup, BiomassClass biomass, double factor)
            {
                double crownshare = 1;
                biomass.DMNeedles = Repola1SpruceNeedles(stemclass) * factor;
                if (biomass.DMNeedles < 0)
                    biomass.DMNeedles = 0;

                biomass.DMBranches = Repola1SpruceLivingBranches(stemclass) * factor + Repola1SpruceDeadBranches(stemclass) * factor;
                if (biomass.DMBranches < 0)
                    biomass.DMBranches = 0;
                //Add included products Included products are always given as solid volume. (So need to convert them back to weight).
                foreach (int pk in IncludedProducts)
                {
                    foreach (LogClass logclass in stemclass.Logs)
                    {
                        if (pk == logclass.ProductKey)
                            biomass.DMIncludedProducts += logclass.Volume * speciesgroup.DDStem;
                    }
                }
                if (stemclass.NoTop)
                {
                    biomass.DMTopAbove50 = 0;
                    biomass.DMStemResidueBelow50 = 0;
                    crownshare = (stemclass.HPW - stemclass.HCR) / (stemclass.Height - stemclass.HCR);
                    if (crownshare < 0) crownshare = 0;
                    biomass.DMBranches = biomass.DMBranches * crownshare;
                    biomass.DMNeedles = biomass.DMNeedles * crownshare;
                }
                else
                {
                    biomass.DMTopAbove50 = TopCone(stemclass, speciesgroup.DDTopStem, true); //over 50 %
                    biomass.DMStemResidueBelow50 = TopCone(stemclass, speciesgroup.DDStem, false); //Under 50 %
                }
            }
            private void Repola1SpruceStump(StemClass stemclass, BiomassClass biomass, double factor)
            {
                biomass.DMStumpCore = Repola1SpruceStump(stemclass) * factor;
                if (biomass.DMStumpCore < 0)
                    biomass.DMStumpCore = 0;
                biomass.DMRoots = Repola1SpruceRoots(stemclass) * factor;
                if (biomass.DMRoots < 0)
                    biomass.DMRoots = 0;
            }
            private void Repola1BirchStem(StemClass stemclass, SpeciesGroupClass speciesgroup, BiomassClass biomass, double factor)
            {
                double crownshare = 1;
                // Birch gets no needle mass.
                biomass.DMNeedles = 0;
                if (biomass.DMNeedles < 0)
                    biomass.DMNeedles = 0;

                biomass.DMBranches = Repola1BirchLivingBranches(stemclass) * factor + Repola1BirchDeadBranches(stemclass) * factor;
                if (biomass.DMBranches < 0)
                    biomass.DMBranches = 0;

                foreach (int pk in IncludedProducts)
                {
                    foreach (LogClass logclass in stemclass.Logs)
                    {
                        if (pk == logclass.ProductKey)
                            biomass.DMIncludedProducts += logclass.Volume * speciesgroup.DDStem;
                    }
                }
                if (stemclass.NoTop)
                {
                    biomass.DMTopAbove50 = 0;
                    biomass.DMStemResidueBelow50 = 0;
                    crownshare = (stemclass.HPW - stemclass.HCR) / (stemclass.Height - stemclass.HCR);
                    if (crownshare < 0)
                        crownshare = 0;
                    biomass.DMBranches = biomass.DMBranches * crownshare;
                    biomass.DMNeedles = biomass.DMNeedles * crownshare;
                }
                else
                {
                    biomass.DMTopAbove50 = TopCone(stemclass, speciesgroup.DDTopStem, true); //over 50 %
                    biomass.DMStemResidueBelow50 = TopCone(stemclass, speciesgroup.DDStem, false); //Under 50 %
                }
            }
            private void Repola1BirchStump(StemClass stemclass, BiomassClass biomass, double factor)
            {
                biomass.DMStumpCore = Repola1BirchStump(stemclass) * factor;
                if (biomass.DMStumpCore < 0)
                    biomass.DMStumpCore = 0;
                biomass.DMRoots = Repola1BirchRoots(stemclass) * factor;
                if (biomass.DMRoots < 0)
                    biomass.DMRoots = 0;
            }

            private void Repola2BirchStem(StemClass stemclass, SpeciesGroupClass speciesgroup, BiomassClass biomass, double factor)
            {
                double crownshare = 1;
                biomass.DMNeedles = 0;
                if (biomass.DMNeedles < 0)
                    biomass.DMNeedles = 0;

                // Same steps as the other birch methods with equations 9 and 10.
                biomass.DMBranches = Repola2008Eq9BirchLivingBranches(stemclass) * factor + Repola2008Eq10BirchDeadBranches(stemclass) * factor;
                if (biomass.DMBranches < 0)
                    biomass.DMBranches = 0;

                foreach (int pk in IncludedProducts)
                {
                    foreach (LogClass logclass in stemclass.Logs)
                    {
                        if (pk == logclass.ProductKey)
                            biomass.DMIncludedProducts += logclass.Volume * speciesgroup.DDStem;
                    }
                }
                if (stemclass.NoTop)
                {
                    biomass.DMTopAbove50 = 0;
                    biomass.DMStemResidueBelow50 = 0;
                    crownshare = (stemclass.HPW - stemclass.HCR) / (stemclass.Height - stemclass.HCR);
                    if (crownshare < 0)
                        crownshare = 0;
                    biomass.DMBranches = biomass.DMBranches * crownshare;
                    biomass.DMNeedles = biomass.DMNeedles * crownshare;
                }
                else
                {
                    biomass.DMTopAbove50 = TopCone(stemclass, speciesgroup.DDTopStem, true); //over 50 %
                    biomass.DMStemResidueBelow50 = TopCone(stemclass, speciesgroup.DDStem, false); //Under 50 %
                }
            }
            private void Repola2BirchStump(StemClass stemclass, BiomassClass biomass, double factor)
            {
                // Stump and roots use equations 13 and 14.
                biomass.DMStumpCore = Repola2008Eq13BirchStump(stemclass) * factor;
                if (biomass.DMStumpCore < 0)
                    biomass.DMStumpCore = 0;
                biomass.DMRoots = Repola2008Eq14BirchRoots(stemclass) * factor;
                if (biomass.DMRoots < 0)
                    biomass.DMRoots = 0;
            }

            private void Repola2PineStem(StemClass stemclass, SpeciesGroupClass speciesgroup, BiomassClass biomass, double factor)
            {
                double crownshare = 1;
                // Needles use equation 7, and branches add equations 6 and 8.
                biomass.DMNeedles = Repola2009Eq7PineNeedles(stemclass) * factor;
                if (biomass.DMNeedles < 0)
                    biomass.DMNeedles = 0;

                biomass.DMBranches = Repola2009Eq6PineLivingBranches(stemclass) * factor + Repola2009Eq8PineDeadBranches(stemclass) * factor;
                if (biomass.DMBranches < 0)
                    biomass.DMBranches = 0;
                //Add included products
                foreach (int pk in IncludedProducts)
                {
                    foreach (LogClass logclass in stemclass.Logs)
                    {
                        if (pk == logclass.ProductKey)
                            biomass.DMIncludedProducts += logclass.Volume * speciesgroup.DDStem;
                    }
                }
                if (stemclass.NoTop)
                {
                    biomass.DMTopAbove50 = 0;
                    biomass.DMStemResidueBelow50 = 0;
                    crownshare = (stemclass.HPW - stemclass.HCR) / (stemclass.Height - stemclass.HCR);
                    if (crownshare < 0)
                        crownshare = 0;
                    biomass.DMBranches = biomass.DMBranches * crownshare;
                    biomass.DMNeedles = biomass.DMNeedles * crownshare;
                }
                else
                {
                    biomass.DMTopAbove50 = TopCone(stemclass, speciesgroup.DDTopStem, true); //over 50 %
                    biomass.DMStemResidueBelow50 = TopCone(stemclass, speciesgroup.DDStem, false); //Under 50 %
                }
            }

            private void Repola2PineStump(StemClass stemclass, BiomassClass biomass, double factor)
            {
                // Stump and roots use equations 10 and 11.
                biomass.DMStumpCore = Repola2009Eq10PineStump(stemclass) * factor; 
                if (biomass.DMStumpCore < 0)
                    biomass.DMStumpCore = 0;
                biomass.DMRoots = Repola2009Eq11PineRoots(stemclass) * factor;
                if (biomass.DMRoots < 0)
                    biomass.DMRoots = 0;
            }

            private void Repola2SpruceStem(StemClass stemclass, SpeciesGroupClass speciesgroup, BiomassClass biomass, double factor)
            {
                double crownshare = 1;
                // Needles use equation 15, and branches add equations 14 and 16.
                biomass.DMNeedles = Repola2009Eq15SpruceNeedles(stemclass) * factor;
                if (biomass.DMNeedles < 0)
                    biomass.DMNeedles = 0;

                biomass.DMBranches = Repola2009Eq14SpruceLivingBranches(stemclass) * factor + Repola2009Eq16SpruceDeadBranches(stemclass) * factor;
                if (biomass.DMBranches < 0)
                    biomass.DMBranches = 0;
                //Add included products Included products are always given as solid volume. (So need to convert them back to weight).
                foreach (int pk in IncludedProducts)
                {
                    foreach (LogClass logclass in stemclass.Logs)
                    {
                        if (pk == logclass.ProductKey)
                            biomass.DMIncludedProducts += logclass.Volume * speciesgroup.DDStem;
                    }
                }
                if (stemclass.NoTop)
                {
                    biomass.DMTopAbove50 = 0;
                    biomass.DMStemResidueBelow50 = 0;
                    crownshare = (stemclass.HPW - stemclass.HCR) / (stemclass.Height - stemclass.HCR);
                    if (crownshare < 0) crownshare = 0;
                    biomass.DMBranches = biomass.DMBranches * crownshare;
                    biomass.DMNeedles = biomass.DMNeedles * crownshare;
                }
                else
                {
                    biomass.DMTopAbove50 = TopCone(stemclass, speciesgroup.DDTopStem, true); //over 50 %
                    biomass.DMStemResidueBelow50 = TopCone(stemclass, speciesgroup.DDStem, false); //Under 50 %
                }
            }
            private void Repola2SpruceStump(StemClass stemclass, BiomassClass biomass, double factor)
            {
                // Stump and roots use equations 18 and 19.
                biomass.DMStumpCore = Repola2009Eq18SpruceStump(stemclass) * factor;
                if (biomass.DMStumpCore < 0)
                    biomass.DMStumpCore = 0;
                biomass.DMRoots = Repola2009Eq19SpruceRoots(stemclass) * factor;
                if (biomass.DMRoots < 0)
                    biomass.DMRoots = 0;
            }
        }
    }
}
