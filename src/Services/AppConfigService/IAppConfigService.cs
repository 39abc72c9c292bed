/*
 * Contract for fetching a configuration value by key, returned inside a ServiceResponse.
 */
using MibeTec.App.Win.Shared;
using System.Threading.Tasks;

namespace MibeTec.App.Win.Services.AppConfigService
{
    public interface IAppConfigService
    {
        Task<ServiceResponse<string>> GetConfig(string key);
    }
}
