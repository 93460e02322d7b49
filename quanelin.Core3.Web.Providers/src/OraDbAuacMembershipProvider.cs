/*
 * Implements ASP.NET membership by calling Oracle functions named FN_USER_..., through the
 * OraDbUtility and OraDbAuacUtility helpers. Initialize must run first, because it fills the
 * connection string, the command timeout and the application name that every call reads. Each
 * operation builds a list of Oracle input parameters and runs one function on a fresh
 * OracleConnection from the connection property. It turns the result into a bool, a string, a
 * MembershipUser or a MembershipUserCollection. Password rules and lockout settings are fixed
 * values rather than configuration, and several members of the base class throw
 * NotImplementedException.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using Oracle.DataAccess.Client;
using System.Configuration.Provider;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Security.Cryptography;
using System.Text;
using System.Web.Configuration;

using quaneLin.Core3.Data.OraDbHelpers;

namespace quanelin.Core3.Web.Providers
{
    /// <summary>
    /// Membership provider over the AUAC user functions in Oracle (ODP.NET); the counterpart of OleDbAuacMembershipProvider.
    /// </summary>
    public class OraDbAuacMembershipProvider : MembershipProvider
    {
        /// <summary>
        /// Command timeout handed to every function call; it is set only in Initialize, so it is 0
        /// until then.
        /// </summary>
        private int _CommandTimeout;
        private string _AppName;
        /// <summary>
        /// Connection string read in Initialize; every read of the connection property builds a new
        /// OracleConnection from it.
        /// </summary>
        private string _sqlConnectionString;
        /// <summary>
        /// Clear after Initialize, and passwords go to the database functions as the plain strings
        /// the caller gives.
        /// </summary>
        private MembershipPasswordFormat _PasswordFormat;

        private int CommandTimeout
        {
            get { return _CommandTimeout;}
        }

        // A new connection for every call: the one provider instance serves concurrent requests.
        private OracleConnection connection
        {
            get
            {
                // Each read makes a separate object, so within CreateUser the create call and the
                // GetUser call that follows run on different connections.
                return new OracleConnection(_sqlConnectionString);
            }
        }

        public override string ApplicationName
        {
            get { return _AppName; }
            set
            {
                _AppName = value;
                if (_AppName.Length > 256)
                {
                    throw new ProviderException(ErrorMessages.GetString("Provider_application_name_too_long"));
                }
            }
        }

        public override MembershipPasswordFormat PasswordFormat
        {
            get { return _PasswordFormat; }
        }

        public override bool EnablePasswordReset
        {
            get { return true; }
        }

        public override void Initialize(string name, NameValueCollection config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            if (string.IsNullOrEmpty(name))
            {
                name = "OraDbAuacMembershipProvider";
            }

            // Fills a missing or empty description before base.Initialize, so the base class
            // records a description taken from ConfigUtility's strings.
            if (string.IsNullOrEmpty(config["description"]))
            {
                config.Remove("description");
                config.Add("description", ConfigUtility.GetString("OraDbAuacMembershipProvider_description"));
            }

            // base.Initialize sets this.Name, which GetUser and the find methods later pass to the
            // conversion helpers.
            base.Initialize(name, config);

            // Reads commandTimeout through ConfigUtility.GetIntValue, passing 30, true and 0 as
            // its further arguments; the result becomes the timeout of every function call.
            _CommandTimeout = ConfigUtility.GetIntValue(config, "commandTimeout", 30, true, 0);

            // An absent or empty applicationName falls back to ConfigUtility's default name, and
            // in either case a name longer than 256 characters stops initialization.
            _AppName = config["applicationName"];
            if (string.IsNullOrEmpty(_AppName))
            {
                _AppName = ConfigUtility.GetDefaultAppName();
            }
            if (_AppName.Length > 256)
            {
                throw new ProviderException(ErrorMessages.GetString("Provider_application_name_too_long"));
            }

            _PasswordFormat = MembershipPasswordFormat.Clear;

            // ConfigUtility resolves the connection string from the config collection; the
            // connection property uses the result for every call.
            _sqlConnectionString = ConfigUtility.GetConnectionString(config, true);

            // Removing every known attribute leaves only unknown ones, and the first remaining key
            // aborts with a ProviderException naming it. For example, an added
            // minRequiredPasswordLength attribute would be reported here, since the password rules
            // come from fixed properties below.
            config.Remove("connectionStringName");
            config.Remove("connectionString");
            config.Remove("applicationName");
            config.Remove("name");
            config.Remove("commandTimeout");
            if (config.Count > 0)
            {
                string attribUnrecognized = config.GetKey(0);
                if (!string.IsNullOrEmpty(attribUnrecognized))
                {
                    throw new ProviderException(ErrorMessages.GetString("Provider_unrecognized_attribute", attribUnrecognized));
                }
            }
        }

        public override MembershipUser CreateUser(string username,
                                                  string password,
                                                  string email,
                                                  string passwordQuestion,
                                                  string passwordAnswer,
                                                  bool isApproved,
                                                  object providerUserKey,
                                                  out MembershipCreateStatus status)
        {
            // Raises ValidatingPassword with isNewUser true; a handler that sets Cancel ends
            // creation with InvalidPassword before the database is touched.
            ValidatePasswordEventArgs args = new ValidatePasswordEventArgs(username, password, true);
            OnValidatingPassword(args);
            if (args.Cancel)
            {
                status = MembershipCreateStatus.InvalidPassword;
                return null;
            }

            // Only user name, password, email and approval carry values. Name, Lastname, Company,
            // Address, Tel, Fax and Mobile go as DBNull; they are the fields
            // OraDbAuacProfileProvider writes through FN_USER_SETPROFILE. passwordQuestion,
            // passwordAnswer and providerUserKey are not sent.
            List<OracleParameter> cmdParams = new List<OracleParameter>();
            cmdParams.Add(OraDbUtility.CreateInputParam("UserName", OracleDbType.Varchar2, username));
            cmdParams.Add(OraDbUtility.CreateInputParam("Name", OracleDbType.Varchar2, DBNull.Value));
            cmdParams.Add(OraDbUtility.CreateInputParam("Lastname", OracleDbType.Varchar2, DBNull.Value));
            cmdParams.Add(OraDbUtility.CreateInputParam("Password", OracleDbType.Varchar2, password));
            cmdParams.Add(OraDbUtility.CreateInputParam("Company", OracleDbType.Varchar2, DBNull.Value));
            cmdParams.Add(OraDbUtility.CreateInputParam("Address", OracleDbType.Varchar2, DBNull.Value));
            cmdParams.Add(OraDbUtility.CreateInputParam("Tel", OracleDbType.Varchar2, DBNull.Value));
            cmdParams.Add(OraDbUtility.CreateInputParam("Fax", OracleDbType.Varchar2, DBNull.Value));
            cmdParams.Add(OraDbUtility.CreateInputParam("Mobile", OracleDbType.Varchar2, DBNull.Value));
            cmdParams.Add(OraDbUtility.CreateInputParam("Email", OracleDbType.Varchar2, email));
            // Approval is sent as the text "true" or "false" in a Varchar2, the same encoding
            // UpdateUser uses for IsApproved.
            cmdParams.Add(OraDbUtility.CreateInputParam("Active", OracleDbType.Varchar2, isApproved ? "true" : "false"));

            // Every false result from FN_USER_CREATE maps to ProviderError, whatever the cause in
            // the database.
            bool result = OraDbAuacUtility.ExecuteBoolFunction(connection, CommandTimeout, "FN_USER_CREATE", cmdParams);
            if (!result)
            {
                status = MembershipCreateStatus.ProviderError;
                return null;
            }

            status = MembershipCreateStatus.Success;

            // The new user is read back with a second call, so the returned object is what
            // FN_USER_GET yields; it is null if that read gives no data set, even though status is
            // Success.
            return GetUser(username, false);
        }

        public override bool ValidateUser(string username, string password)
        {
            List<OracleParameter> cmdParams = new List<OracleParameter>();
            cmdParams.Add(OraDbUtility.CreateInputParam("UserName", OracleDbType.Varchar2, username));
            cmdParams.Add(OraDbUtility.CreateInputParam("Password", OracleDbType.Varchar2, password));

            // True only when FN_USER_VALIDATE returns true for this pair; nothing here counts
            // failed attempts.
            return OraDbAuacUtility.ExecuteBoolFunction(connection, CommandTimeout, "FN_USER_VALIDATE", cmdParams);
        }

        public override bool ChangePassword(string username, string oldPassword, string newPassword)
        {
            List<OracleParameter> cmdParams = new List<OracleParameter>();
            cmdParams.Add(OraDbUtility.CreateInputParam("UserName", OracleDbType.Varchar2, username));
            cmdParams.Add(OraDbUtility.CreateInputParam("OldPassword", OracleDbType.Varchar2, oldPassword));
            cmdParams.Add(OraDbUtility.CreateInputParam("NewPassword", OracleDbType.Varchar2, newPassword));

            // The old password goes to the function, which decides both whether it matches and
            // whether to store the new one.
            return OraDbAuacUtility.ExecuteBoolFunction(connection, CommandTimeout, "FN_USER_CHANGE_PASSWORD", cmdParams);
        }

        public override string ResetPassword(string username, string answer)
        {
            List<OracleParameter> cmdParams = new List<OracleParameter>();
            // Only the user name is sent; the answer argument is not used.
            cmdParams.Add(OraDbUtility.CreateInputParam("UserName", OracleDbType.Varchar2, username));

            OracleParameter param = OraDbUtility.ExecuteFunction(connection, CommandTimeout, "FN_USER_RESETPASSWORD", OracleDbType.Varchar2, cmdParams);
            // The new password is the function's Varchar2 return value; Convert.ToString turns a
            // null or DBNull value into an empty string.
            string pwd = Convert.ToString(param.Value);

            return pwd;
        }

        public override bool DeleteUser(string username, bool deleteAllRelatedData)
        {
            List<OracleParameter> cmdParams = new List<OracleParameter>();
            // deleteAllRelatedData is not sent, so what else is removed with the user is up to
            // FN_USER_DELETE.
            cmdParams.Add(OraDbUtility.CreateInputParam("UserName", OracleDbType.Varchar2, username));

            return OraDbAuacUtility.ExecuteBoolFunction(connection, CommandTimeout, "FN_USER_DELETE", cmdParams);
        }

        public override void UpdateUser(MembershipUser user)
        {
            List<OracleParameter> cmdParams = new List<OracleParameter>();
            // The user name identifies the row; email, comment and approval are the values
            // written.
            cmdParams.Add(OraDbUtility.CreateInputParam("UserName", OracleDbType.Varchar2, user.UserName));
            cmdParams.Add(OraDbUtility.CreateInputParam("Email", OracleDbType.Varchar2, user.Email));
            cmdParams.Add(OraDbUtility.CreateInputParam("Comment", OracleDbType.Varchar2, user.Comment));
            cmdParams.Add(OraDbUtility.CreateInputParam("IsApproved", OracleDbType.Varchar2, user.IsApproved ? "true" : "false"));

            bool value = OraDbAuacUtility.ExecuteBoolFunction(connection, CommandTimeout, "FN_USER_UPDATE", cmdParams);

            // Because UpdateUser returns nothing, a false result is turned into an exception here
            // instead of being returned.
            if (!value)
            {
                throw new ProviderException("Error updating user!");
            }
        }

        public override MembershipUser GetUser(string username, bool userIsOnline)
        {
            List<OracleParameter> cmdParams = new List<OracleParameter>();
            cmdParams.Add(OraDbUtility.CreateInputParam("UserName", OracleDbType.Varchar2, username));

            // The function is read as a table through a SELECT with the positional bind :1, so the
            // single parameter fills the first argument of FN_USER_GET.
            DataSet ds = OraDbUtility.ExecuteTableValuedFunction(connection, CommandTimeout, 
                                                                             "select USER_ID, USERNAME, EMAIL, DESCRIPTION, ACTIV from table(FN_USER_GET(:1))", 
                                                                             cmdParams);

            // A null data set gives null; otherwise OraDbAuacUtility.ToMembershipUser builds the
            // user from it together with this provider's name.
            if (ds != null)
            {
                MembershipUser mu = OraDbAuacUtility.ToMembershipUser(this.Name, ds);
                return mu;
            }
            else
            {
                return null;
            }
        }

        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
        {
            List<OracleParameter> cmdParams = new List<OracleParameter>();
            // The key is bound as Int32, so it must be convertible to an integer user id, such as
            // the USER_ID column these queries select.
            cmdParams.Add(OraDbUtility.CreateInputParam("UserID", OracleDbType.Int32, providerUserKey));

            DataSet ds = OraDbUtility.ExecuteTableValuedFunction(connection, CommandTimeout,
                                                                             "select USER_ID, USERNAME, EMAIL, DESCRIPTION, ACTIV from table(FN_USER_GETBYUSERID(:1))",
                                                                             cmdParams);

            if (ds != null)
            {
                MembershipUser mu = OraDbAuacUtility.ToMembershipUser(this.Name, ds);
                return mu;
            }
            else
            {
                return null;
            }

        }

        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
        {
            List<OracleParameter> cmdParams = new List<OracleParameter>();
            cmdParams.Add(OraDbUtility.CreateInputParam("PageIndex", OracleDbType.Int32, pageIndex));
            cmdParams.Add(OraDbUtility.CreateInputParam("PageSize", OracleDbType.Int32, pageSize));

            // Two round trips: the page of users from FN_USER_GETALL, then the total from
            // FN_USER_COUNT on a separate connection.
            DataSet ds = OraDbUtility.ExecuteTableValuedFunction(connection, CommandTimeout,
                                                                             "select USER_ID, USERNAME, EMAIL, DESCRIPTION, ACTIV from table(FN_USER_GETALL(:1,:2))",
                                                                             cmdParams);

            OracleParameter dbTC = OraDbUtility.ExecuteFunction(connection, CommandTimeout, "FN_USER_COUNT", OracleDbType.Int32);
            // The count goes through its string form to an int. totalRecords is set before the
            // data set is checked, so a stored count of 42 gives 42 even when the page comes back
            // null.
            totalRecords = Convert.ToInt32(dbTC.Value.ToString());

            if (ds != null)
            {
                MembershipUserCollection users = OraDbAuacUtility.ToMembershipUserCollection(this.Name, ds);
                
                return users;
            }
            else
            {
                return null;
            }
        }

        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            List<OracleParameter> cmdParams = new List<OracleParameter>();
            cmdParams.Add(OraDbUtility.CreateInputParam("EmailToMatch", OracleDbType.Varchar2, emailToMatch));
            cmdParams.Add(OraDbUtility.CreateInputParam("PageIndex", OracleDbType.Int32, pageIndex));
            cmdParams.Add(OraDbUtility.CreateInputParam("PageSize", OracleDbType.Int32, pageSize));

            // Email pattern, page index and page size fill :1, :2 and :3 in that order.
            DataSet ds = OraDbUtility.ExecuteTableValuedFunction(connection, CommandTimeout,
                                                                             "select USER_ID, USERNAME, EMAIL, DESCRIPTION, ACTIV from table(FN_USER_FINDBYEMAIL(:1,:2,:3))",
                                                                             cmdParams);

            if (ds != null)
            {
                MembershipUserCollection users = OraDbAuacUtility.ToMembershipUserCollection(this.Name, ds);
                // totalRecords is the size of the returned collection, so a full page of 10
                // reports 10 whatever the number of matches in the database; a null data set gives
                // -1 and null.
                totalRecords = users.Count;

                return users;
            }
            else
            {
                totalRecords = -1;
                return null;
            }
        }

        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            List<OracleParameter> cmdParams = new List<OracleParameter>();
            cmdParams.Add(OraDbUtility.CreateInputParam("UsernameToMatch", OracleDbType.Varchar2, usernameToMatch));
            cmdParams.Add(OraDbUtility.CreateInputParam("PageIndex", OracleDbType.Int32, pageIndex));
            cmdParams.Add(OraDbUtility.CreateInputParam("PageSize", OracleDbType.Int32, pageSize));

            // Same shape as FindUsersByEmail with the user name pattern; totalRecords is again the
            // collection size, or -1 when the data set is null.
            DataSet ds = OraDbUtility.ExecuteTableValuedFunction(connection, CommandTimeout,
                                                                             "select USER_ID, USERNAME, EMAIL, DESCRIPTION, ACTIV from table(FN_USER_FINDBYUSERNAME(:1,:2,:3))",
                                                                             cmdParams);

            if (ds != null)
            {
                MembershipUserCollection users = OraDbAuacUtility.ToMembershipUserCollection(this.Name, ds);
                totalRecords = users.Count;

                return users;
            }
            else
            {
                totalRecords = -1;
                return null;
            }
        }

        /// <summary>
        /// These settings are fixed values. Initialize reads none of them, and since it rejects
        /// unknown attributes they cannot be set in configuration either.
        /// </summary>
        public override bool EnablePasswordRetrieval
        {
            get { return false; }
        }

        public override int MaxInvalidPasswordAttempts
        {
            get { return -1; }
        }

        public override int MinRequiredNonAlphanumericCharacters
        {
            get { return -1; }
        }

        public override int MinRequiredPasswordLength
        {
            get { return -1; }
        }

        public override int PasswordAttemptWindow
        {
            get { return -1; }
        }

        public override string PasswordStrengthRegularExpression
        {
            get { return string.Empty; }
        }

        public override bool RequiresQuestionAndAnswer
        {
            get { return false; }
        }

        public override bool RequiresUniqueEmail
        {
            get { return false; }
        }

        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer)
        {
            throw new NotImplementedException();
        }

        protected override byte[] DecryptPassword(byte[] encodedPassword)
        {
            throw new NotImplementedException();
        }

        protected override byte[] EncryptPassword(byte[] password)
        {
            throw new NotImplementedException();
        }

        protected override byte[] EncryptPassword(byte[] password, MembershipPasswordCompatibilityMode legacyPasswordCompatibilityMode)
        {
            throw new NotImplementedException();
        }

        public override int GetNumberOfUsersOnline()
        {
            throw new NotImplementedException();
        }

        public override string GetPassword(string username, string answer)
        {
            throw new NotImplementedException();
        }

        public override string GetUserNameByEmail(string email)
        {
            throw new NotImplementedException();
        }

        protected override void OnValidatingPassword(ValidatePasswordEventArgs e)
        {
            // Only calls the base, which raises the ValidatingPassword event to its handlers;
            // CreateUser relies on this to let them cancel.
            base.OnValidatingPassword(e);
        }

        public override bool UnlockUser(string userName)
        {
            throw new NotImplementedException();
        }
    }
}
