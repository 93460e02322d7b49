using System.Web.Profile;
using System.Web.Security;

namespace quanelin.Core3.Web.bralevia.CoreServices.Models
{
    /// <summary>
    /// The profile of a user (Web.config: profile inherits this class), holding the web client's
    /// settings.
    /// </summary>
    public class BraleviaProfile : ProfileBase
    {
        /// <summary>
        /// The profile of the signed-in user.
        /// </summary>
        public static BraleviaProfile GetUserProfile()
        {
            return (BraleviaProfile)Create(Membership.GetUser().UserName);
        }

        [SettingsAllowAnonymous(false)]
        public WebClientSetting WebClientSetting
        {
            get { return (WebClientSetting)base["WebClientSetting"]; }
            set { base["WebClientSetting"] = value; }
        }
    }

    public class BraleviaProfileModel
    {
        public BraleviaProfileModel()
        {
        }

        public BraleviaProfileModel(BraleviaProfile profile)
        {
            UserName = profile.UserName;
            WebClientSetting = profile.WebClientSetting;
        }

        public string UserName { get; set; }
        public WebClientSetting WebClientSetting { get; set; }
    }

    /// <summary>
    /// The settings the web client keeps for a user, as the client sends them; stored as XML.
    /// </summary>
    public class WebClientSetting
    {
        public string Value { get; set; }
    }
}
