/*
 * Request body holding the username and password strings for a login call.
 */
namespace WebService.Models.WebClient.Login
{
    public class LoginReq
    {
        public string username { get; set; }
        public string password { get; set; }
    }
}
