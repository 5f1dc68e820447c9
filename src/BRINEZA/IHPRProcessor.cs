/*
 * Declares a contract for processing HPR documents against a settings document, given as file
 * names or as text, plus delegate types for task-done and progress events.
 */
namespace BRINEZA
{
    /// <summary>
    /// Interface for Harvester file and harvester file processing
    /// Allows for multiple file processing relying on different data
    /// </summary>
    public delegate void OnProcessTaskDoneEvent(object sender, ProcessTaskEventArgs e);
    public interface IHPRProcessor
    {
        
        #region - IHPRProcessor properties
        string LastProcessMessage {get; }
        string BRINEZASettingsDocumentString { get; }
        string HPRMessageString { get; }

        /// <summary>
        /// The only settable member, so callers can switch it between calls.
        /// </summary>
        bool DisableHPRValidation { get; set; }
        #endregion

        #region - IHPRProcessor methods
        void ProcessFile(string BRINEZASettingsDocumentFilename, string HPRFilename);
        void ProcessAndCreateFile(string BRINEZASettingsDocumentFilename, string HPRFilenameSource, string HPRFilenameDestination);
        /// <summary>
        /// This overload writes its result back through the ref argument; the string-returning
        /// overload below leaves the caller's text untouched.
        /// </summary>
        void ProcessText(string BRINEZASettingsDocument, ref string HPRDocument);
        string ProcessText(string BRINEZASettingsDocument, string HPRDocument);
        void ParseAndValidateHPR(string HPRDocument);
        void ParseAndValidateHPRCMS(string HPRCMSDocument);
        void Process();
        #endregion
    }

    public delegate void ProgressEvent(object sender, ProgressEventArgs e);
}
