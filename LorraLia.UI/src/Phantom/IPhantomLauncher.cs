/*
 * One asynchronous operation that starts the phantom; awaiting it yields no value.
 */
using System.Threading.Tasks;

namespace LorraLia.UI.Phantom
{
    internal interface IPhantomLauncher
    {
        Task StartPhantomAsync();
    }
}
