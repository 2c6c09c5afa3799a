/*
 * A callback that receives the tips items loaded by a cloud service call.
 */
using System.Collections.Generic;
using JALTERO.Model;

namespace JALTERO.ServiceAccess
{
    public interface ICloudServiceCaller
    {
        void OnCloudServiceTipsLoaded(List<TipsTestCsvComma> tipsItems);
    }
}
