/*
 * Reports whether this instance is a clone and asynchronously returns a name paired with a
 * FileInfo.
 */
using System.IO;
using System.Threading.Tasks;

namespace LorraLia.UI.Phantom
{
    internal interface IPhantomCloneService
    {
        bool IsClone { get;  }

        Task<(string Name, FileInfo File)> GetPhantomFileAsync();
    }
}
