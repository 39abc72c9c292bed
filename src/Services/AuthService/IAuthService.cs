/*
 * Contract for account actions: register, log in, change a password, and check whether the user is
 * authenticated, all asynchronous.
 */
using MibeTec.App.Win.Shared;
using System.Threading.Tasks;
using System.Net.Http;

namespace MibeTec.App.Win.Services.AuthService
{
    public interface IAuthService
    {
        Task<ServiceResponse<int>> Register(UserRegister request);
        Task<ServiceResponse<UserLogin>> Login(UserLogin request);
        Task<ServiceResponse<bool>> ChangePassword(UserChangePassword request);
        Task<bool> IsUserAuthenticated();
    }
}
