/*
 * Loads the tips list for a caller. It refreshes the local sync table from the cloud and then
 * reads the local copy back, so the caller gets whatever the local store holds even when the
 * refresh fails.
 */
using JALTERO.Helpers;
using JALTERO.Model;
using Microsoft.WindowsAzure.MobileServices;
using System.Threading.Tasks;

namespace JALTERO.ServiceAccess
{
	internal class CloudServiceAccess
    {
        public CloudServiceAccess()
		{
		}

        public async Task LoadCloudTipsList(MobileServiceClient cloudService, ICloudServiceCaller caller)
        {
            try
            {
                // A null query id makes this a full, non-incremental pull; any failure, such as
                // being offline, is ignored so the local read below still runs.
                await cloudService.GetSyncTable<TipsTestCsvComma>().PullAsync(null, cloudService.GetSyncTable<TipsTestCsvComma>().CreateQuery());
            }
            catch (System.Exception)
            {
            }

            // Reads every tip in the local store and hands the list to the caller from the
            // continuation.
            await cloudService.GetSyncTable<TipsTestCsvComma>().CreateQuery().ToListAsync().ContinueWith(t =>
            {
               var tips = t.Result;

                caller.OnCloudServiceTipsLoaded(tips);

            });

        }
    }
}
