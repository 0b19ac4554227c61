using System.Threading.Tasks;
using Common.Helpers;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;

namespace CalendarView.Services.Google
{
    public class GoogleTokenService
    {
        /// <summary>
        /// Removes the OAuth token that sign-in stored in GoogleTokenFolder under the key "user".
        /// </summary>
        public Task DeleteTokenAsync()
        {
            var dataStore = new FileDataStore(AppEnvironment.GoogleTokenFolder, true);
            return dataStore.DeleteAsync<TokenResponse>("user");
        }
    }
}
