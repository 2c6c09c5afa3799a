/*
 * Callbacks to be told that a pain item was saved or that pain data changed.
 */
using System.Threading.Tasks;

namespace JALTERO.DataAccess
{
    public interface PainDbQueryCaller
    {
        Task DatabasePainSaveItemCompleteAsync();

        Task DatabasePainChangedAsync();
    }
}
