/*
 * Declares value lookup by key and a cancellable asynchronous transfer of secrets.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Interfaces.Database;

public interface IProtectedStorage
{
    string GetValue(string key);
    Task TransferSecretsAsync(CancellationToken cancellationToken);
}
