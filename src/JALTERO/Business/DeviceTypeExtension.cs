/*
 * Looks up each DeviceType's display text in the AppResources resource strings, so the text
 * follows the app's localisation.
 */
using JALTERO.Resx;
namespace JALTERO.Business
{
	///extensions for devicetypes
    public static class DeviceTypeExtension
    {
        ///returns a user friendly string
        public static string ToFriendlyString(this DeviceType type)
        {
            switch (type)
            {
                case DeviceType.ChangeNeck:
                    return AppResources.DeviceTypeFriendlyStringChangeNeck;
                case DeviceType.ChangeArm:
                    return AppResources.DeviceTypeFriendlyStringChangeArm;
                case DeviceType.RelaxLegs:
                    return AppResources.DeviceTypeFriendlyStringRelaxLegs;
                case DeviceType.ActivateKnee:
					return AppResources.DeviceTypeFriendlyStringActivateKnee;
                // Only values outside the four named members, such as a cast int, reach this
                // branch and get the literal "Other" instead of a resource string.
                default:
                    return "Other";
            }
        }

    }
}
