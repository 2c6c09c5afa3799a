namespace JALTERO.Business
{
    ///kinds of panels on the dashboard; stored as DashboardPanelCode
    public enum DashboardPanelType
    {
        /// <summary>
        /// DeviceType casts to these numbers, so renumbering breaks the device mapping.
        /// </summary>
        PainLogging = 0,
        ChangeNeck = 1,
        ChangeArm = 2,
        ChangeShoulder = 3,
        Change = 4,
        ActivateKnee = 5,
        RelaxLegs = 6,
        Tips = 7,
        Community = 8
    }
}
