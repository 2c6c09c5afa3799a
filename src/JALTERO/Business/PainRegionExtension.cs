/*
 * Looks up each PainRegion's display text in AppResources, with one case per enumeration member.
 * TipsPage fills its filter picker with these texts in enumeration order, so the picker index
 * minus one gives back the region. The texts are for display only, because filtering compares
 * enumeration names instead.
 */
using JALTERO.Resx;
namespace JALTERO.Business
{
	///extensions for painregions
    public static class PainRegionExtension
    {
        ///returns a userfriendly string
        public static string ToFriendlyString(this PainRegion region)
        {
            switch (region)
            {
                // A member added to PainRegion needs a case here too, or the pickers show the
                // literal fallback for it.
                case PainRegion.Head:
                    return AppResources.PainRegionFriendlyTextHead;
                case PainRegion.Neck:
                    return AppResources.PainRegionFriendlyTextNeck;
                case PainRegion.NeckAndShoulder:
                    return AppResources.PainRegionFriendlyTextNeckAndShoulders;
                case PainRegion.UpperArm:
                    return AppResources.PainRegionFriendlyTextUpperArm;
                case PainRegion.ForeArm:
                    return AppResources.PainRegionFriendlyTextForearm;
                case PainRegion.Elbow:
                    return AppResources.PainRegionFriendlyTextElbow;
                case PainRegion.Wrist:
                    return AppResources.PainRegionFriendlyTextWrist;
                case PainRegion.Hand:
                    return AppResources.PainRegionFriendlyTextHand;
                case PainRegion.UpperBack:
                    return AppResources.PainRegionFriendlyTextUpperBack;
                case PainRegion.LowerBack:
                    return AppResources.PainRegionFriendlyTextLowerBack;
                case PainRegion.Chest:
                    return AppResources.PainRegionFriendlyTextChest;
                case PainRegion.Abdomen:
                    return AppResources.PainRegionFriendlyTextAbdomen;
                case PainRegion.Hip:
                    return AppResources.PainRegionFriendlyTextHip;
                case PainRegion.Thigh:
                    return AppResources.PainRegionFriendlyTextThigh;
                case PainRegion.Knee:
                    return AppResources.PainRegionFriendlyTextKnee;
                case PainRegion.Calf:
                    return AppResources.PainRegionFriendlyTextCalf;
                case PainRegion.Ankle:
                    return AppResources.PainRegionFriendlyTextAnkle;
                case PainRegion.Foot:
                    return AppResources.PainRegionFriendlyTextFoot;
                // Other has its own resource string, so the literal below is never returned for a
                // named member.
                case PainRegion.Other:
                    return AppResources.PainRegionFriendlyTextOther;
                // Only values outside the nineteen members, such as a cast int, arrive here and
                // get the untranslated literal "Other".
                default:
                    return "Other";
            }
        }
    }
}
