/*
 * Contract for asking the server whether a named module at a given version has an update.
 */
using Elravik.Shared.Dtos;

namespace Elravik.App.Services.Api;

public interface IUpdateApi
{
    Task<ResultDto<VersionControlDto>> CheckUpdateAsync(string moduleName, string version,
                                                        CancellationToken ct = default);
}
