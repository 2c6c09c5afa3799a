/*
 * Callbacks to be told that an alert item was saved, given its ID, or that alert data changed.
 */
using System.Threading.Tasks;

namespace JALTERO.DataAccess
{
    public interface AlertDbQueryCaller
    {
        Task DatabaseAlertSaveItemCompleteAsync(string ID);

        Task DatabaseAlertChangedAsync();
    }
}
