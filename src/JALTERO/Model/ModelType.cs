namespace JALTERO.Model
{
    ///kinds of rows kept in the local store
    public enum ModelType
    {
        /// <summary>
        /// Members take implicit values 0 to 4; reordering them changes those numbers.
        /// </summary>
        Panel,
        Pain,
        Device,
        Alert,
        DeviceUse
    }
}
