/*
 * Callbacks to be told that a panel item was saved, given its ID, or that panel data changed.
 */
using System.Threading.Tasks;

namespace JALTERO.DataAccess
{
    public interface PanelDbQueryCaller
    {
        Task DatabasePanelSaveItemCompleteAsync(string ID);

        Task DatabasePanelChangedAsync();
    }
}
