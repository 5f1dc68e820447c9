/*
 * Carries one task's identifiers and reference settings; the constructor fixes ID, HPRCMSDocRef
 * and RefType as read-only values, while HPRRef, DisableHPRValidation and IDnum stay writable
 * afterwards.
 */
namespace BRINEZA
{
    public class TaskInfo
    {
        public string HPRRef;
        private string id, hprcmsdocref;
        private RefTypes reftype;
        public RefTypes RefType
        {
            get { return reftype; }
        }
        public string ID
        {
            get { return id; }
        }
        public string HPRCMSDocRef
        {
            get { return hprcmsdocref; }
        }
        public bool DisableHPRValidation { get; set; }

        /// <summary>
        /// the id number of this task within the current job
        /// </summary>
        public int IDnum { get; set; }
        public TaskInfo(string ID, string HPRCMSDocRef, string HPRRef, RefTypes RefType, bool DisableHPRValidation)
        {
            id = ID;
            reftype = RefType;
            hprcmsdocref = HPRCMSDocRef;
            // The parameters shadow the public members of the same name, so "this." is needed
            // here; without it, each parameter would be assigned to itself.
            this.HPRRef = HPRRef;
            this.DisableHPRValidation = DisableHPRValidation;
        }
        public enum RefTypes
        {
            BothText,
            BothFile
        }

    }
}
