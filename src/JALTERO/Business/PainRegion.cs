namespace JALTERO.Business
{
    ///body regions in the order of the region pickers
    public enum PainRegion
    {
        /// <summary>
        /// No explicit values: inserting or reordering members shifts every later number.
        /// </summary>
        Head,
        Neck,
        NeckAndShoulder,
        UpperArm,
        ForeArm,
        Elbow,
        Wrist,
        Hand,
        UpperBack,
        LowerBack,
        Chest,
        Abdomen,
        Hip,
        Thigh,
        Knee,
        Calf,
        Ankle,
        Foot,
        Other
    }
}
