/*
 * Holds one measurement record as a flat set of private fields, each behind a public get/set
 * property. The properties do not validate or copy anything: setters store the reference or value
 * passed in, and getters hand the same object back, so arrays are shared with whoever reads them.
 * System.ComponentModel attributes sort the properties into numbered categories, mark them
 * read-only, hide a few, and attach CsvConverter to array properties for component-model
 * consumers. The two integration-time getters are the only ones that compute anything. They read
 * FileVersion each time they are called, so what they return depends on the version stored at the
 * moment of reading.
 */
using System;
using System.ComponentModel;
using DeviceDataLibrary;

namespace DeviceDataLibrary
{
    /// <summary>
    /// Extends Common and overrides its Filename property; every other member is declared here.
    /// Assigning through any property only stores that one field and never recalculates another, so
    /// related values such as a count and its array must be kept in step by the caller.
    /// </summary>
    public class Measurement : Common 
    {
        /// <summary>
        /// Starts as an empty string rather than null, so the Filename override returns "" until a
        /// name is assigned.
        /// </summary>
        private string mFilename = "";
        /// <summary>
        /// Starts at DateTime.MinValue, so a record whose creation time was never assigned reports
        /// that value, which callers can compare against to tell it apart from a real time.
        /// </summary>
        private DateTime mCreatedDateTime = DateTime.MinValue;
        /// <summary>
        /// Both training-set fields default to zero. Their properties carry Browsable(false), which
        /// hides them from property browsers but leaves them fully readable and writable from code.
        /// </summary>
        private int mTrainingSetSpecimenNumber = 0;
        private int mTrainingSetTemp = 0; 
        /// <summary>
        /// Empty string by default, so ModelName never returns null unless a caller assigns null.
        /// </summary>
        private string mModelName = "";
        /// <summary>
        /// Stored independently of the prediction arrays; nothing in this class keeps this count
        /// equal to the length of mModelPredictionName or mModelPrediction, so code that relies on
        /// them agreeing has to assign all three.
        /// </summary>
        private int mModelPredictionCount = 0;
        /// <summary>
        /// Names and values live in separate arrays, and any pairing by index is up to the code
        /// that fills them. Neither length is checked here, so a names array of 3 next to a values
        /// array of 2 is stored as given.
        /// </summary>
        private string[] mModelPredictionName = new string[0];

        private float[] mModelPrediction = new float[0];

        /// <summary>
        /// Jagged array whose outer array starts empty with no inner arrays. Once assigned, each
        /// inner array may have its own length, so code indexing [i][j] has to check both levels.
        /// </summary>
        private float[][] mModelRecos = new float[0][];

        /// <summary>
        /// Same jagged shape as the coefficients, but nothing here ties the two together:
        /// ModelWavelengths[i] and ModelRegressionCoefficients[i] can differ in length or count.
        /// </summary>
        private float[][] mModelWavelengths = new float[0][];

        private float[] mModelIntercepts = new float[0];

        /// <summary>
        /// Exposed under the property name SpectraCorrectionScalars, not a name that matches this
        /// field.
        /// </summary>
        private float[] mSpectraCorrectionCoefficients = new float[0];

        /// <summary>
        /// Exposed as PredictionCorrectionCoefficients; the field name says model while the
        /// property says prediction.
        /// </summary>
        private float[] mModelCorrectionCoefficients = new float[0];

        /// <summary>
        /// Exposed as PredictionCorrectionIntercepts.
        /// </summary>
        private float[] mModelCorrectionIntercepts = new float[0];

        /// <summary>
        /// A byte, so it ranges from 0 to 255 and defaults to 0. It is the only field that other
        /// getters consult: both integration-time getters divide by ten when it equals 4.
        /// </summary>
        private byte mFileVersion = 0;
        private int mLotNumber = 0;
        private int mSampleNumber = 0;

        /// <summary>
        /// GPS values are kept as text with no parsing or range check, so any string, including an
        /// empty one, passes through unchanged.
        /// </summary>
        private string mGPSLongitude = "";
        private string mGPSLatitude = "";
        private string mGPSFixQuality = "";

        /// <summary>
        /// Exposed as ModelPredictionFits; the two fields that follow keep their names in their
        /// properties.
        /// </summary>
        private float[] mModelFit = new float[0];
        private float[] mSpectraModelFits = new float[0];
        private float[] mSpectraPredictionFits = new float[0];

        /// <summary>
        /// Three per-model score and error arrays, each empty by default and stored exactly as
        /// assigned; no length relationship to the prediction arrays is enforced.
        /// </summary>
        private float[] mPCScores = new float[0];
        private float[] mPCBasedEstimatedErrors = new float[0];
        private float[] mPredictionValueScores = new float[0];

        /// <summary>
        /// Macro names and values are separate arrays with no length check between them, so pairing
        /// them by index is the caller's responsibility.
        /// </summary>
        private string[] mModelMacroNames = new string[0];

        private string[] mModelMacroValues = new string[0];

        /// <summary>
        /// One raw spectrum for each lamp-on/off and shutter-open/closed combination, four in all.
        /// Each starts empty, and nothing here checks their lengths against each other or against
        /// NativeWavelengths.
        /// </summary>
        private float[] mLampOnShutterClosedSpectra = new float[0];
        private float[] mLampOnShutterOpenSpectra = new float[0];
        private float[] mLampOffShutterClosedSpectra = new float[0];
        private float[] mLampOffShutterOpenSpectra = new float[0];
        /// <summary>
        /// Reflectance, absorbance, the derivatives and the transform result are each stored as
        /// assigned; this class computes none of them from another, so updating one leaves the
        /// others as they were.
        /// </summary>
        private float[] mReflectanceSpectra = new float[0];
        private float[] mAbsorbanceSpectra = new float[0];
        private float[] mSecondDerivativeSpectra = new float[0];
        private float[] mFirstDerivativeSpectra = new float[0];
        private float[] mTransformMacroSpectra = new float[0];
        /// <summary>
        /// Normalized spectra for the open and closed shutter, each stored independently of the raw
        /// spectra above.
        /// </summary>
        private float[] mNormalizedShutterOpenSpectra = new float[0];
        private float[] mNormalizedShutterClosedSpectra = new float[0];
        /// <summary>
        /// Per-pixel slope, intercept and R² arrays, three for the open shutter and three for the
        /// closed one. No code here requires them to share a length.
        /// </summary>
        private float[] mLinearHuntShutterOpenPixelSlopes = new float[0];
        private float[] mLinearHuntShutterClosedPixelSlopes = new float[0];
        private float[] mLinearHuntShutterClosedPixelIntercepts = new float[0];
        private float[] mLinearHuntShutterOpenPixelIntercepts = new float[0];
        private float[] mLinearHuntShutterOpenPixelR2s = new float[0];
        private float[] mLinearHuntShutterClosedPixelR2s = new float[0];
        /// <summary>
        /// Kept as free text; its property is grouped under the instrument category.
        /// </summary>
        private string mSoftwareVersion= "";

        private byte mHardwareVersion = 0;
        /// <summary>
        /// UInt16 limits the value to 0 through 65535, with 0 as the default.
        /// </summary>
        private UInt16 mScansToAverage = 0;
        /// <summary>
        /// Both integration times are stored exactly as set. Only their getters apply the
        /// divide-by-ten rule for FileVersion 4, and the setters never multiply back.
        /// </summary>
        private float mShutterOpenIntegrationTime = 0;
        private float mShutterClosedIntegrationTime = 0;
        private float mLampVoltageSNR = 0;
        /// <summary>
        /// mClosedSlope and mOpenSlope are exposed as ShutterClosedSlope and ShutterOpenSlope, with
        /// matching ShutterClosedSlopeR2 and ShutterOpenSlopeR2 for their R² fields.
        /// </summary>
        private float mClosedSlope = 0;
        private float mSaturationLevel = 0;
        private float mZeroLevel = 0;
        private float mClosedSlopeR2 = 0;
        private float mOpenSlope = 0;
        private float mOpenSlopeR2 = 0;
        /// <summary>
        /// Raw and calculated battery levels are both stored, and no conversion between them
        /// happens in this class.
        /// </summary>
        private float mBatteryLevelRaw = 0;
        private float mBatteryLevelCalculated = 0;
        /// <summary>
        /// Exposed as TemperatureRaw and TemperatureCalculated. As with the battery pair, the
        /// calculated value is not derived from the raw one here.
        /// </summary>
        private float mRawTemperature = 0;
        private float mCalculatedTemp = 0;
        /// <summary>
        /// Exposed as VoltageAfterTurningLampOn and VoltageBeforeTurningLampOff, so the word order
        /// differs from the field names.
        /// </summary>
        private float mLampVoltageAfterTurningOn = 0;
        private float mLampVoltageBeforeTurningOff = 0;
        /// <summary>
        /// Sixteen temperature fields, one for each combination of before/after, lamp on/off,
        /// shutter open/closed and spectrometer/board (2 × 2 × 2 × 2 = 16). Each is a plain float
        /// defaulting to 0.
        /// </summary>
        private float mBeforeLampOnShutterOpenSpectrometerTemperature = 0;
        private float mBeforeLampOnShutterClosedSpectrometerTemperature = 0;
        private float mBeforeLampOffShutterOpenSpectrometerTemperature = 0;
        private float mBeforeLampOffShutterClosedSpectrometerTemperature = 0;
        private float mBeforeLampOnShutterOpenBoardTemperature = 0;
        private float mBeforeLampOnShutterClosedBoardTemperature = 0;
        private float mBeforeLampOffShutterOpenBoardTemperature = 0;
        private float mBeforeLampOffShutterClosedBoardTemperature = 0;
        private float mAfterLampOnShutterOpenSpectrometerTemperature = 0;
        private float mAfterLampOnShutterClosedSpectrometerTemperature = 0;
        private float mAfterLampOffShutterOpenSpectrometerTemperature = 0;
        private float mAfterLampOffShutterClosedSpectrometerTemperature = 0;
        private float mAfterLampOnShutterOpenBoardTemperature = 0;
        private float mAfterLampOnShutterClosedBoardTemperature = 0;
        private float mAfterLampOffShutterOpenBoardTemperature = 0;
        private float mAfterLampOffShutterClosedBoardTemperature = 0;
        /// <summary>
        /// Four lamp voltages, one per lamp and shutter state, exposed with a LampVoltage suffix
        /// such as LampOnShutterOpenLampVoltage.
        /// </summary>
        private float mLampOnShutterOpenVoltage = 0;
        private float mLampOnShutterClosedVoltage = 0;
        private float mLampOffShutterOpenVoltage = 0;
        private float mLampOffShutterClosedVoltage = 0;
        /// <summary>
        /// A byte, so it holds 0 to 255.
        /// </summary>
        private byte mLampStability = 0;
        /// <summary>
        /// Hunt max counts and integration times are each held as a single string; nothing here
        /// splits or parses them into numbers.
        /// </summary>
        private string mShutterClosedAutomaticIntegrationHuntMaxCounts = "";
        private string mShutterOpenAutomaticIntegrationHuntMaxCounts = "";
        private string mShutterClosedAutomaticIntegrationHuntIntTimes = "";
        private string mShutterOpenAutomaticIntegrationHuntIntTimes = "";
        private int mLampAge = 0;
        /// <summary>
        /// Six float values, stored and returned unchanged; nothing in this class combines or
        /// checks them.
        /// </summary>
        private float mC0 = 0;
        private float mC1 = 0;
        private float mC2 = 0;       
        private float mC3 = 0; 
        private float mC4 = 0;
        private float mC5 = 0;
        /// <summary>
        /// Native wavelengths are floats, while the interpolated wavelengths below are ints; the
        /// two arrays are not derived from each other here.
        /// </summary>
        private float[] mSpectrometerWavelengths = new float[0];         
        private int[] mInterpolatedWavelengths = new int[0];
        /// <summary>
        /// Both default to zero and are set independently of mInterpolatedWavelengths, so nothing
        /// keeps them equal to that array's first element or its length.
        /// </summary>
        private int mFirstWavelength = 0;
        private int mNumberOfWavelengths = 0;

        #region properties

        /// <summary>
        /// Browsable(false) hides this from property browsers, and ReadOnly(true) only blocks
        /// editing inside such browsers; the public setter still works from code.
        /// </summary>
        [CategoryAttribute("1) Record"),
        Browsable(false),
        ReadOnly(true)]
        public int TrainingSetSpecimenNumber
        {
            get { return mTrainingSetSpecimenNumber; }
            set { mTrainingSetSpecimenNumber = value; }
        }
        [CategoryAttribute("1) Record"),
        ReadOnly(true),
        Browsable(false)]
        public int TrainingSetTemp
        {
            get { return mTrainingSetTemp; }
            set { mTrainingSetTemp = value; }
        }
       
        /// <summary>
        /// Overrides the Filename member declared by Common, storing it in this class's own field.
        /// </summary>
        [CategoryAttribute("1) Record"),
        ReadOnly(true)]
        public override string Filename
        {
            get { return mFilename; }
            set { mFilename = value; }
        }

        [CategoryAttribute("1) Record"),
        ReadOnly(true)]
        public DateTime CreatedDateTime
        {
            get { return mCreatedDateTime; }
            set { mCreatedDateTime = value; }
        }


        /// <summary>
        /// The numeric prefixes on category names let a browser that sorts categories by name show
        /// them in the order 1 to 6.
        /// </summary>
        [CategoryAttribute("2) Model"),
        ReadOnly(true)]
        public string ModelName
        {
            get { return mModelName; }
            set { mModelName = value; }
        }

        /// <summary>
        /// Hidden from browsers like the training-set fields; it can disagree with the prediction
        /// array lengths because no code here links them.
        /// </summary>
        [CategoryAttribute("2) Model"),
        ReadOnly(true),
        Browsable(false)]
        public int ModelPredictionCount
        {
            get { return mModelPredictionCount; }
            set { mModelPredictionCount = value; }
        }

        /// <summary>
        /// TypeConverter names CsvConverter as the converter that component-model consumers use for
        /// this array. The getter returns the stored array itself, so changing an element through
        /// it changes this record.
        /// </summary>
        [CategoryAttribute("2) Model"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public string[] ModelPredictionNames
        {
            get { return mModelPredictionName; }
            set { mModelPredictionName = value; }
        }

        [CategoryAttribute("2) Model"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public float[] ModelPredictionValues
        {
            get { return mModelPrediction; }
            set { mModelPrediction = value; }
        }

        /// <summary>
        /// Converter on a jagged array: the same CsvConverter type is attached whether the property
        /// is one-level or two-level, so it has to handle float[][] as well as float[].
        /// </summary>
        [CategoryAttribute("2) Model"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public float[][] ModelRegressionCoefficients
        {
            get { return mModelRecos; }
            set { mModelRecos = value; }
        }

        [CategoryAttribute("2) Model"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public float[][] ModelWavelengths
        {
            get { return mModelWavelengths; }
            set { mModelWavelengths = value; }
        }

        [CategoryAttribute("2) Model"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public float[] ModelIntercepts
        {
            get { return mModelIntercepts; }
            set { mModelIntercepts = value; }
        }

        /// <summary>
        /// The getter returns mSpectraCorrectionCoefficients; renaming either side will not break
        /// the other because the link is only this accessor.
        /// </summary>
        [CategoryAttribute("2) Model"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public float[] SpectraCorrectionScalars
        {
            get { return mSpectraCorrectionCoefficients; }
            set { mSpectraCorrectionCoefficients = value; }
        }

        [CategoryAttribute("2) Model"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public float[] PredictionCorrectionCoefficients
        {
            get { return mModelCorrectionCoefficients; }
            set { mModelCorrectionCoefficients = value; }
        }

        [CategoryAttribute("2) Model"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public float[] PredictionCorrectionIntercepts
        {
            get { return mModelCorrectionIntercepts; }
            set { mModelCorrectionIntercepts = value; }
        }

        /// <summary>
        /// Reads and writes mModelFit.
        /// </summary>
        [CategoryAttribute("2) Model"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public float[] ModelPredictionFits
        {
            get { return mModelFit; }
            set { mModelFit = value; }
        }

        [CategoryAttribute("2) Model"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public float[] SpectraModelFits
        {
            get { return mSpectraModelFits; }
            set { mSpectraModelFits = value; }
        }

        [CategoryAttribute("2) Model"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public float[] SpectraPredictionFits
        {
            get { return mSpectraPredictionFits; }
            set { mSpectraPredictionFits = value; }
        }

        [CategoryAttribute("2) Model"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public float[] PCScores
        {
            get { return mPCScores; }
            set { mPCScores = value; }
        }

        [CategoryAttribute("2) Model"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public float[] PCBasedEstimatedErrors
        {
            get { return mPCBasedEstimatedErrors; }
            set { mPCBasedEstimatedErrors = value; }
        }

        [CategoryAttribute("2) Model"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public float[] PredictionValueScores
        {
            get { return mPredictionValueScores; }
            set { mPredictionValueScores = value; }
        }

        /// <summary>
        /// Shown alongside ModelMacroValues; browsers display the two arrays separately, not as
        /// pairs.
        /// </summary>
        [CategoryAttribute("2) Model"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public string[] ModelMacroNames
        {
            get { return mModelMacroNames; }
            set { mModelMacroNames = value; }
        }

        [CategoryAttribute("2) Model"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public string[] ModelMacroValues
        {
            get { return mModelMacroValues; }
            set { mModelMacroValues = value; }
        }

        /// <summary>
        /// Changing this after the integration times are set changes what their getters return,
        /// because the check runs on each read.
        /// </summary>
        [CategoryAttribute("1) Record"),
        ReadOnly(true)]
        public byte FileVersion
        {
            get { return mFileVersion; }
            set { mFileVersion = value; }
        }

        [CategoryAttribute("1) Record"),
        ReadOnly(true)]
        public int LotNumber
        {
            get { return mLotNumber; }
            set { mLotNumber = value; }
        }

        [CategoryAttribute("1) Record"),
        ReadOnly(true)]
        public int SampleNumber
        {
            get { return mSampleNumber; }
            set { mSampleNumber = value; }
        }

        /// <summary>
        /// Returned exactly as stored, with no coordinate formatting or validation.
        /// </summary>
        [CategoryAttribute("1) Record"),
        ReadOnly(true)]
        public string GPSLongitude
        {
            get { return mGPSLongitude; }
            set { mGPSLongitude = value; }
        }

        [CategoryAttribute("1) Record"),
        ReadOnly(true)]
        public string GPSLatitude
        {
            get { return mGPSLatitude; }
            set { mGPSLatitude = value; }
        }

        [CategoryAttribute("1) Record"),
        ReadOnly(true)]
        public string GPSFixQuality
        {
            get { return mGPSFixQuality; }
            set { mGPSFixQuality = value; }
        }

        /// <summary>
        /// Raw spectra share category 4 with the normalized spectra, the hunt arrays and several
        /// acquisition settings.
        /// </summary>
        [CategoryAttribute("4) Raw Spectra"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public float[] LampOnShutterClosedSpectra
        {
            get { return mLampOnShutterClosedSpectra; }
            set { mLampOnShutterClosedSpectra = value; }
        }

        [CategoryAttribute("4) Raw Spectra"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public float[] LampOnShutterOpenSpectra
        {
            get { return mLampOnShutterOpenSpectra; }
            set { mLampOnShutterOpenSpectra = value; }
        }

        [CategoryAttribute("4) Raw Spectra"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public float[] LampOffShutterClosedSpectra
        {
            get { return mLampOffShutterClosedSpectra; }
            set { mLampOffShutterClosedSpectra = value; }
        }

        [CategoryAttribute("4) Raw Spectra"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public float[] LampOffShutterOpenSpectra
        {
            get { return mLampOffShutterOpenSpectra; }
            set { mLampOffShutterOpenSpectra = value; }
        }

        /// <summary>
        /// Reflectance is grouped under Raw Spectra while absorbance and the derivative spectra
        /// below are grouped under Interpolated Spectra.
        /// </summary>
        [CategoryAttribute("4) Raw Spectra"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public float[] ReflectanceSpectra
        {
            get { return mReflectanceSpectra; }
            set { mReflectanceSpectra = value; }
        }
        /// <summary>
        /// Category 3 covers absorbance, both derivatives and the transform result.
        /// </summary>
        [CategoryAttribute("3) Interpolated Spectra"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public float[] AbsorbanceSpectra
        {
            get { return mAbsorbanceSpectra; }
            set { mAbsorbanceSpectra = value; }
        }

        [CategoryAttribute("3) Interpolated Spectra"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public float[] SecondDerivativeSpectra
        {
            get { return mSecondDerivativeSpectra; }
            set { mSecondDerivativeSpectra = value; }
        }

        [CategoryAttribute("3) Interpolated Spectra"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public float[] FirstDerivativeSpectra
        {
            get { return mFirstDerivativeSpectra; }
            set { mFirstDerivativeSpectra = value; }
        }

        [CategoryAttribute("3) Interpolated Spectra"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public float[] TransformMacroSpectra
        {
            get { return mTransformMacroSpectra; }
            set { mTransformMacroSpectra = value; }
        }

        [CategoryAttribute("4) Raw Spectra"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public float[] NormalizedShutterOpenSpectra
        {
            get { return mNormalizedShutterOpenSpectra; }
            set { mNormalizedShutterOpenSpectra = value; }
        }

        [CategoryAttribute("4) Raw Spectra"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public float[] NormalizedShutterClosedSpectra
        {
            get { return mNormalizedShutterClosedSpectra; }
            set { mNormalizedShutterClosedSpectra = value; }
        }

        [CategoryAttribute("4) Raw Spectra"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public float[] LinearHuntShutterOpenPixelSlopes
        {
            get { return mLinearHuntShutterOpenPixelSlopes; }
            set { mLinearHuntShutterOpenPixelSlopes = value; }
        }

        [CategoryAttribute("4) Raw Spectra"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public float[] LinearHuntShutterClosedPixelSlopes
        {
            get { return mLinearHuntShutterClosedPixelSlopes; }
            set { mLinearHuntShutterClosedPixelSlopes = value; }
        }

        [CategoryAttribute("4) Raw Spectra"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public float[] LinearHuntShutterClosedPixelIntercepts
        {
            get { return mLinearHuntShutterClosedPixelIntercepts; }
            set { mLinearHuntShutterClosedPixelIntercepts = value; }
        }

        [CategoryAttribute("4) Raw Spectra"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public float[] LinearHuntShutterOpenPixelIntercepts
        {
            get { return mLinearHuntShutterOpenPixelIntercepts; }
            set { mLinearHuntShutterOpenPixelIntercepts = value; }
        }

        [CategoryAttribute("4) Raw Spectra"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public float[] LinearHuntShutterOpenPixelR2s
        {
            get { return mLinearHuntShutterOpenPixelR2s; }
            set { mLinearHuntShutterOpenPixelR2s = value; }
        }

        [CategoryAttribute("4) Raw Spectra"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public float[] LinearHuntShutterClosedPixelR2s
        {
            get { return mLinearHuntShutterClosedPixelR2s; }
            set { mLinearHuntShutterClosedPixelR2s = value; }
        }

        [CategoryAttribute("6) Instrument"),
        ReadOnly(true)]
        public string SoftwareVersion
        {
            get { return mSoftwareVersion; }
            set { mSoftwareVersion = value; }
        }

        [CategoryAttribute("6) Instrument"),
        ReadOnly(true)]
        public byte HardwareVersion
        {
            get { return mHardwareVersion; }
            set { mHardwareVersion = value; }
        }

        /// <summary>
        /// Read and written as an unsigned 16-bit value; assigning an int requires an explicit
        /// cast.
        /// </summary>
        [CategoryAttribute("4) Raw Spectra"),
        ReadOnly(true)]
        public UInt16 ScansToAverage
        {
            get { return mScansToAverage; }
            set { mScansToAverage = value; }
        }

        /// <summary>
        /// The getter scales only for FileVersion 4; every other version returns the stored number
        /// unchanged.
        /// </summary>
        [CategoryAttribute("4) Raw Spectra"),
        ReadOnly(true)]
        public float ShutterOpenIntegrationTime
        {
            get {
                // Only an exact match on 4 scales. For example, a stored 250 reads as 25 under
                // version 4 and as 250 under versions 0–3 and 5–255.
                if (mFileVersion == 4) 
                    return mShutterOpenIntegrationTime / 10f;
                return mShutterOpenIntegrationTime; 
            }
            // Stores the value unscaled, so get and set are not symmetric under version 4: reading
            // 25 from a stored 250 and assigning it back stores 25, and the next read returns 2.5.
            set { mShutterOpenIntegrationTime = value; }
        }

        [CategoryAttribute("4) Raw Spectra"),
        ReadOnly(true)]
        public float ShutterClosedIntegrationTime
        {

            // Same rule as the open-shutter getter: under FileVersion 4 a stored 120 reads as 12,
            // and otherwise it reads as 120.
            get {
                if (mFileVersion == 4)
                    return mShutterClosedIntegrationTime / 10f;
                return mShutterClosedIntegrationTime;
            }
            // Stores the value as given; the divide-by-ten rule applies again on every read.
            set { mShutterClosedIntegrationTime = value; }
        }

        [CategoryAttribute("6) Instrument"),
        ReadOnly(true)]
        public float LampVoltageSNR
        {
            get { return mLampVoltageSNR; }
            set { mLampVoltageSNR = value; }
        }

        /// <summary>
        /// Saturation and zero levels are plain stored floats; nothing here compares spectra
        /// against them.
        /// </summary>
        [CategoryAttribute("4) Raw Spectra"),
        ReadOnly(true)]
        public float SaturationLevel
        {
            get { return mSaturationLevel; }
            set { mSaturationLevel = value; }
        }

        [CategoryAttribute("4) Raw Spectra"),
        ReadOnly(true)]
        public float ZeroLevel
        {
            get { return mZeroLevel; }
            set { mZeroLevel = value; }
        }

        /// <summary>
        /// Backed by mClosedSlope.
        /// </summary>
        [CategoryAttribute("4) Raw Spectra"),
        ReadOnly(true)]
        public float ShutterClosedSlope
        {
            get { return mClosedSlope; }
            set { mClosedSlope = value; }
        }

        [CategoryAttribute("4) Raw Spectra"),
        ReadOnly(true)]
        public float ShutterClosedSlopeR2
        {
            get { return mClosedSlopeR2; }
            set { mClosedSlopeR2 = value; }
        }

        /// <summary>
        /// Backed by mOpenSlope.
        /// </summary>
        [CategoryAttribute("4) Raw Spectra"),
        ReadOnly(true)]
        public float ShutterOpenSlope
        {
            get { return mOpenSlope; }
            set { mOpenSlope = value; }
        }

        [CategoryAttribute("4) Raw Spectra"),
        ReadOnly(true)]
        public float ShutterOpenSlopeR2
        {
            get { return mOpenSlopeR2; }
            set { mOpenSlopeR2 = value; }
        }

        [CategoryAttribute("6) Instrument"),
        ReadOnly(true)]
        public float BatteryLevelRaw
        {
            get { return mBatteryLevelRaw; }
            set { mBatteryLevelRaw = value; }
        }

        [CategoryAttribute("6) Instrument"),
        ReadOnly(true)]
        public float BatteryLevelCalculated
        {
            get { return mBatteryLevelCalculated; }
            set { mBatteryLevelCalculated = value; }
        }

        /// <summary>
        /// Property name puts Raw last while the field is mRawTemperature.
        /// </summary>
        [CategoryAttribute("6) Instrument"),
        ReadOnly(true)]
        public float TemperatureRaw
        {
            get { return mRawTemperature; }
            set { mRawTemperature = value; }
        }

        /// <summary>
        /// Backed by mCalculatedTemp; the value is not derived from TemperatureRaw here.
        /// </summary>
        [CategoryAttribute("6) Instrument"),
        ReadOnly(true)]
        public float TemperatureCalculated
        {
            get { return mCalculatedTemp; }
            set { mCalculatedTemp = value; }
        }

        [CategoryAttribute("6) Instrument"),
        ReadOnly(true)]
        public float VoltageAfterTurningLampOn
        {
            get { return mLampVoltageAfterTurningOn; }
            set { mLampVoltageAfterTurningOn = value; }
        }

        [CategoryAttribute("6) Instrument"),
        ReadOnly(true)]
        public float VoltageBeforeTurningLampOff
        {
            get { return mLampVoltageBeforeTurningOff; }
            set { mLampVoltageBeforeTurningOff = value; }
        }

        [CategoryAttribute("6) Instrument"),
        ReadOnly(true)]
        public float BeforeLampOnShutterOpenSpectrometerTemperature
        {
            get { return mBeforeLampOnShutterOpenSpectrometerTemperature; }
            set { mBeforeLampOnShutterOpenSpectrometerTemperature = value; }
        }

        [CategoryAttribute("6) Instrument"),
        ReadOnly(true)]
        public float BeforeLampOnShutterClosedSpectrometerTemperature
        {
            get { return mBeforeLampOnShutterClosedSpectrometerTemperature; }
            set { mBeforeLampOnShutterClosedSpectrometerTemperature = value; }
        }

        [CategoryAttribute("6) Instrument"),
        ReadOnly(true)]
        public float BeforeLampOffShutterOpenSpectrometerTemperature
        {
            get { return mBeforeLampOffShutterOpenSpectrometerTemperature; }
            set { mBeforeLampOffShutterOpenSpectrometerTemperature = value; }
        }

        /// <summary>
        /// The attributes here sit in separate brackets, which is equivalent to the comma-separated
        /// form used elsewhere.
        /// </summary>
        [ReadOnly(true)]
        [CategoryAttribute("6) Instrument")]
        public float BeforeLampOffShutterClosedSpectrometerTemperature
        {
            get { return mBeforeLampOffShutterClosedSpectrometerTemperature; }
            set { mBeforeLampOffShutterClosedSpectrometerTemperature = value; }
        }

        [ReadOnly(true)]
        [CategoryAttribute("6) Instrument")]
        public float BeforeLampOnShutterOpenBoardTemperature
        {
            get { return mBeforeLampOnShutterOpenBoardTemperature; }
            set { mBeforeLampOnShutterOpenBoardTemperature = value; }
        }

        [CategoryAttribute("6) Instrument"),
        ReadOnly(true)]
        public float BeforeLampOnShutterClosedBoardTemperature
        {
            get { return mBeforeLampOnShutterClosedBoardTemperature; }
            set { mBeforeLampOnShutterClosedBoardTemperature = value; }
        }

        [CategoryAttribute("6) Instrument"),
        ReadOnly(true)]
        public float BeforeLampOffShutterOpenBoardTemperature
        {
            get { return mBeforeLampOffShutterOpenBoardTemperature; }
            set { mBeforeLampOffShutterOpenBoardTemperature = value; }
        }

        [CategoryAttribute("6) Instrument"),
        ReadOnly(true)]
        public float BeforeLampOffShutterClosedBoardTemperature
        {
            get { return mBeforeLampOffShutterClosedBoardTemperature; }
            set { mBeforeLampOffShutterClosedBoardTemperature = value; }
        }

        [CategoryAttribute("6) Instrument"),
        ReadOnly(true)]
        public float AfterLampOnShutterOpenSpectrometerTemperature
        {
            get { return mAfterLampOnShutterOpenSpectrometerTemperature; }
            set { mAfterLampOnShutterOpenSpectrometerTemperature = value; }
        }

        [CategoryAttribute("6) Instrument"),
        ReadOnly(true)]
        public float AfterLampOnShutterClosedSpectrometerTemperature
        {
            get { return mAfterLampOnShutterClosedSpectrometerTemperature; }
            set { mAfterLampOnShutterClosedSpectrometerTemperature = value; }
        }

        [CategoryAttribute("6) Instrument"),
        ReadOnly(true)]
        public float AfterLampOffShutterOpenSpectrometerTemperature
        {
            get { return mAfterLampOffShutterOpenSpectrometerTemperature; }
            set { mAfterLampOffShutterOpenSpectrometerTemperature = value; }
        }

        [CategoryAttribute("6) Instrument"),
        ReadOnly(true)]
        public float AfterLampOffShutterClosedSpectrometerTemperature
        {
            get { return mAfterLampOffShutterClosedSpectrometerTemperature; }
            set { mAfterLampOffShutterClosedSpectrometerTemperature = value; }
        }

        [CategoryAttribute("6) Instrument"),
        ReadOnly(true)]
        public float AfterLampOnShutterOpenBoardTemperature
        {
            get { return mAfterLampOnShutterOpenBoardTemperature; }
            set { mAfterLampOnShutterOpenBoardTemperature = value; }
        }

        [CategoryAttribute("6) Instrument"),
        ReadOnly(true)]
        public float AfterLampOnShutterClosedBoardTemperature
        {
            get { return mAfterLampOnShutterClosedBoardTemperature; }
            set { mAfterLampOnShutterClosedBoardTemperature = value; }
        }

        [CategoryAttribute("6) Instrument"),
        ReadOnly(true)]
        public float AfterLampOffShutterOpenBoardTemperature
        {
            get { return mAfterLampOffShutterOpenBoardTemperature; }
            set { mAfterLampOffShutterOpenBoardTemperature = value; }
        }

        [CategoryAttribute("6) Instrument"),
        ReadOnly(true)]
        public float AfterLampOffShutterClosedBoardTemperature
        {
            get { return mAfterLampOffShutterClosedBoardTemperature; }
            set { mAfterLampOffShutterClosedBoardTemperature = value; }
        }

        /// <summary>
        /// Backed by mLampOnShutterOpenVoltage; the three properties after it follow the same
        /// pattern for the other lamp and shutter states.
        /// </summary>
        [CategoryAttribute("6) Instrument"),
        ReadOnly(true)]
        public float LampOnShutterOpenLampVoltage
        {
            get { return mLampOnShutterOpenVoltage; }
            set { mLampOnShutterOpenVoltage = value; }
        }

        [CategoryAttribute("6) Instrument"),
        ReadOnly(true)]
        public float LampOnShutterClosedLampVoltage
        {
            get { return mLampOnShutterClosedVoltage; }
            set { mLampOnShutterClosedVoltage = value; }
        }

        [CategoryAttribute("6) Instrument"),
        ReadOnly(true)]
        public float LampOffShutterOpenLampVoltage
        {
            get { return mLampOffShutterOpenVoltage; }
            set { mLampOffShutterOpenVoltage = value; }
        }

        [CategoryAttribute("6) Instrument"),
        ReadOnly(true)]
        public float LampOffShutterClosedLampVoltage
        {
            get { return mLampOffShutterClosedVoltage; }
            set { mLampOffShutterClosedVoltage = value; }
        }

        [CategoryAttribute("6) Instrument"),
        ReadOnly(true)]
        public byte LampStability
        {
            get { return mLampStability; }
            set { mLampStability = value; }
        }

        /// <summary>
        /// Returns the whole string as stored; any splitting into individual counts happens outside
        /// this class.
        /// </summary>
        [ReadOnly(true),
        CategoryAttribute("4) Raw Spectra")]
        public string ShutterClosedAutomaticIntegrationHuntMaxCounts
        {
            get { return  mShutterClosedAutomaticIntegrationHuntMaxCounts; }
            set { mShutterClosedAutomaticIntegrationHuntMaxCounts = value; }
        }
        [ReadOnly(true),
        CategoryAttribute("4) Raw Spectra")]
        public string ShutterOpenAutomaticIntegrationHuntMaxCounts
        {
            get { return mShutterOpenAutomaticIntegrationHuntMaxCounts; }
            set { mShutterOpenAutomaticIntegrationHuntMaxCounts = value; }
        }
        [CategoryAttribute("4) Raw Spectra"),
        ReadOnly(true)]
        public string ShutterClosedAutomaticIntegrationHuntIntTimes
        {
            get { return mShutterClosedAutomaticIntegrationHuntIntTimes; }
            set { mShutterClosedAutomaticIntegrationHuntIntTimes = value; }
        }
        [CategoryAttribute("4) Raw Spectra"),
        ReadOnly(true)]
        public string ShutterOpenAutomaticIntegrationHuntIntTimes
        {
            get { return mShutterOpenAutomaticIntegrationHuntIntTimes; }
            set { mShutterOpenAutomaticIntegrationHuntIntTimes = value; }
        }

        [CategoryAttribute("6) Instrument"),
        ReadOnly(true)]
        public int LampAge
        {
            get { return mLampAge; }
            set { mLampAge = value; }
        }

        /// <summary>
        /// C0 through C5 share the Spectrometer category and are plain pass-through floats.
        /// </summary>
        [CategoryAttribute("5) Spectrometer"),
        ReadOnly(true)]
        public float C0
        {
            get { return mC0; }
            set { mC0 = value; }
        }

        [CategoryAttribute("5) Spectrometer"),
        ReadOnly(true)]
        public float C1
        {
            get { return mC1; }
            set { mC1 = value; }
        }

        [CategoryAttribute("5) Spectrometer"),
        ReadOnly(true)]
        public float C2
        {
            get { return mC2; }
            set { mC2 = value; }
        }

        [CategoryAttribute("5) Spectrometer"),
        ReadOnly(true)]
        public float C3
        {
            get { return mC3; }
            set { mC3 = value; }
        }

        [CategoryAttribute("5) Spectrometer"),
        ReadOnly(true)]
        public float C4
        {
            get { return mC4; }
            set { mC4 = value; }
        }

        [CategoryAttribute("5) Spectrometer"),
        ReadOnly(true)]
        public float C5
        {
            get { return mC5; }
            set { mC5 = value; }
        }

        /// <summary>
        /// NativeWavelengths exposes mSpectrometerWavelengths, so the property and field names
        /// differ.
        /// </summary>
        [CategoryAttribute("5) Spectrometer"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public float[] NativeWavelengths
        {
            get { return mSpectrometerWavelengths; }
            set { mSpectrometerWavelengths = value; }
        }       

        /// <summary>
        /// Integer wavelengths; the getter returns the stored array itself, so changing an element
        /// through it changes this record.
        /// </summary>
        [CategoryAttribute("5) Spectrometer"),
        ReadOnly(true),
        TypeConverter(typeof(CsvConverter))]
        public int[] InterpolatedWavelengths
        {
            get { return mInterpolatedWavelengths; }
            set { mInterpolatedWavelengths = value; }
        }

        /// <summary>
        /// Carries only Browsable(false), with no category or read-only flag. Its value is
        /// independent of InterpolatedWavelengths.
        /// </summary>
        [Browsable(false)]
        public int FirstWavelength
        {
            get { return mFirstWavelength; }
            set { mFirstWavelength = value; }
        }

        /// <summary>
        /// Not computed from any array length; a caller that changes InterpolatedWavelengths must
        /// update this separately if the two should agree.
        /// </summary>
        [Browsable(false)]
        public int NumberOfWavelengths
        {
            get { return mNumberOfWavelengths; }
            set { mNumberOfWavelengths = value; }
        }

        #endregion properties
    }
}
