namespace JALTERO.Business
{
    ///JALTERO devices; each value equals the DashboardPanelType of the same device
    public enum DeviceType
    {
        /// <summary>
        /// DeviceTypeCode is cast straight to this enum, so values must stay identical.
        /// </summary>
        ChangeNeck = (int)DashboardPanelType.ChangeNeck,
        ChangeArm = (int)DashboardPanelType.ChangeArm,
        RelaxLegs = (int)DashboardPanelType.RelaxLegs,
        ActivateKnee = (int)DashboardPanelType.ActivateKnee
    }
}
