/*
 * Callbacks for device-usage storage: a loaded list of usage rows, a finished save, and a data
 * change.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using JALTERO.Model;

namespace JALTERO.DataAccess
{
    public interface DeviceUseQueryCaller
    {
        Task DatabaseDeviceUseCompleteAsync(List<DeviceUsageDbItem> list);

        Task DatabaseDeviceUseSaveItemCompleteAsync();

        Task DatabaseDeviceUseChangedAsync();
    }
}
