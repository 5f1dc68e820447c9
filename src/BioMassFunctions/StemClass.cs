using System.Collections.Generic;

namespace BioMassFunctions
{
    #region StemClass
    public class StemClass
    {
        #region - Programflow definitions
        public int ReferenceDiameter;
        public int ReferenceDiameterHeight;
        public bool DBHCorrected = false;
        public bool Joined = false; // If the stems are joined then the stem doesn't need to be joined in the classtable bu the harvester
        public bool NoTop = false;
        public bool Exclude = false;
        public enum BioEnergyAdaptionTypes { None, LoggingResudies, Stumps, LoggingResiduesAndStumps };
        public enum ProcessingCategories { SingleTreeProcessing, MultiTreeProcessing, SingleTreeFelling, MultiTreeFelling}
        public int Species = 0;
        /// <summary>
        /// -1 marks a stem with no species group assigned yet, so 0 stays free as a real key.
        /// </summary>
        public int SpeciesGroupKey = -1;
        public int ObjectKey = -1; // Not used here, can be used by the caller to couple the stem with an object key
        public int StemValuesIndex = -1; // Not used here, can be used by the caller to couple the stem with a stem values index
        /// <summary>
        /// Stems sharing the same non-negative key end up in one bunch; -1 leaves the stem
        /// unbunched.
        /// </summary>
        public int StemBunchKey = -1; // This is used to bunch stems together, stems with same bunchkey is put into same bunch.
        /// <summary>
        /// Defaults to single-tree processing; callers handling bunched or multi-tree work must set
        /// this explicitly.
        /// </summary>
        public ProcessingCategories ProcessingCategory = StemClass.ProcessingCategories.SingleTreeProcessing;
        public BioEnergyAdaptionTypes BioEnergyAdapted = StemClass.BioEnergyAdaptionTypes.None;
        public double VolumeOBLastCut = 0.0;
        public double VolumeUBLastCut = 0.0;
        public bool SIPine = true;
        public string Warning = "";
        #endregion

        #region - Static (network) information needed for calculating stump

        /// <summary>
        /// RT90 grid coordinates of the stem, used when calculating stump biomass.
        /// </summary>
        public int RT90X;
        public int RT90Y;

        #endregion

        #region - stem variables
        public double Height = 0.0;
        public double DPW = 0.0;
        public double HPW = 0.0;
        public double HCR = 0.0;
        public int StemKey = 0;
        public int DBH = 0;
        /// <summary>
        /// Breast height defaults to 120 and is kept only when the production report gives no other
        /// value.
        /// </summary>
        public int BH = 120; // If HPR doesn't states otherwise, this is default
        public int SiteIndex = 0;
        #endregion

        #region - Logs collection
        /// <summary>
        /// Starts as an empty list so callers can add logs without a null check.
        /// </summary>
        public List<LogClass> Logs = new List<LogClass>() ;
        #endregion
    }
    #endregion

    #region LogClass

    public class LogClass
    {
        public int DiaBOB = 0;
        public int DiaMOB = 0;
        public int DiaTOB = 0;
        public int Length = 0;
        public int ProductKey = 0;
        public double Volume = 0.0;
        public double VolumeUB = 0.0;
    }
    #endregion

    /// <summary>
    /// Dry-mass totals per biomass fraction, all starting at zero so they can be summed into
    /// directly.
    /// </summary>
    public class BiomassClass
    {
        public double DMNeedles = 0.0;
        public double DMBranches = 0.0;
        public double DMTopAbove50 = 0.0;
        public double DMStemResidueBelow50 = 0.0;
        public double DMStumpCore = 0.0;
        public double DMRoots = 0.0;
        public double DMIncludedProducts = 0.0;
    }

    /// <summary>
    /// Integer rectangle given by two corner points, (x0, y0) and (x1, y1).
    /// </summary>
    public class IntRectangle
    {
        public int x0 = 0;
        public int y0 = 0;
        public int x1 = 0;
        public int y1 = 0;
    }
}
