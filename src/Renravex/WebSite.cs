/*
 * The sites that need a login for some downloads. Each one is a single shared instance, so callers
 * compare them by reference. Session names the cookies of a logged-in session: the first one alone
 * tells that a login is stored, and all of them must be there before a login is saved.
 */
namespace Renravex
{
    internal class WebSite
    {
        public static readonly WebSite Instagram = new WebSite("Instagram",
            "https://www.instagram.com/accounts/login/", "instagram.com", "sessionid", "ds_user_id");
        public static readonly WebSite Facebook = new WebSite("Facebook",
            "https://www.facebook.com/login/", "facebook.com", "c_user", "xs");
        public static readonly WebSite TikTok = new WebSite("TikTok",
            "https://www.tiktok.com/login", "tiktok.com", "sessionid");

        public readonly string Name;
        public readonly string Url;
        public readonly string Domain;
        public readonly string[] Session;

        WebSite(string name, string url, string domain, params string[] session)
        {
            Name = name; Url = url; Domain = domain; Session = session;
        }
    }
}
