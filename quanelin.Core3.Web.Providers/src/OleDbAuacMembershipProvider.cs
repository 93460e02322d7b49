/*
 * Implements an ASP.NET membership provider in which every operation is a call to a database
 * function over OLE DB. Initialize reads the timeout, application name and connection string from
 * the provider configuration. Each member then builds a parameter list, gets a fresh connection
 * from the connection property and hands both to the OleDbUtility or OleDbAuacUtility helpers.
 * Boolean results come from FN_USER_* functions, and user rows come from table-valued functions
 * that select the same five columns and are turned into MembershipUser objects tagged with this
 * provider's Name. Initialize must run before any other member, because the connection string and
 * timeout are only set there.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.OleDb;
using System.Configuration.Provider;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Security.Cryptography;
using System.Text;
using System.Web.Configuration;

using quaneLin.Core3.Data.OleDbHelpers;

namespace quanelin.Core3.Web.Providers
{
    /// <summary>
    /// Password settings are fixed by the property overrides below rather than read from
    /// configuration, and whether a password matches or may change is decided by the database
    /// functions that are called.
    /// </summary>
    public class OleDbAuacMembershipProvider : MembershipProvider
    {
        /// <summary>
        /// Set once in Initialize and passed to every helper call as the command timeout.
        /// </summary>
        private int _CommandTimeout;
        private string _AppName;
        private string _sqlConnectionString;
        /// <summary>
        /// Only ever set to Clear in Initialize; passwords reach the database functions as the
        /// plain strings callers supply.
        /// </summary>
        private MembershipPasswordFormat _PasswordFormat;

        private int CommandTimeout
        {
            get { return _CommandTimeout;}
        }

        // A new connection for every call: the one provider instance serves concurrent requests.
        private OleDbConnection connection
        {
            get
            {
                return new OleDbConnection(_sqlConnectionString);
            }
        }

        public override string ApplicationName
        {
            get { return _AppName; }
            // Names longer than 256 characters throw a ProviderException, the same limit
            // Initialize applies to the configured name.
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

            // Falls back to a fixed provider name so that base.Initialize always receives a
            // non-empty name.
            if (string.IsNullOrEmpty(name))
            {
                name = "OleDbAuacMembershipProvider";
            }

            // A missing or empty description is replaced by a default text from ConfigUtility
            // before base.Initialize reads it; ProviderBase.Initialize takes the description out
            // of config, which keeps it out of the unrecognized-attribute check below.
            if (string.IsNullOrEmpty(config["description"]))
            {
                config.Remove("description");
                config.Add("description", ConfigUtility.GetString("OleDbAuacMembershipProvider_description"));
            }

            base.Initialize(name, config);

            // Every value the provider needs is read from config here, before the Remove calls
            // below strip those keys.
            _CommandTimeout = ConfigUtility.GetIntValue(config, "commandTimeout", 30, true, 0);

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

            // Must stay before the removal of connectionStringName and connectionString below,
            // which clears those entries from config.
            _sqlConnectionString = ConfigUtility.GetConnectionString(config, true);

            // Throw an exception if unrecognized attributes remain
            config.Remove("connectionStringName");
            config.Remove("connectionString");
            config.Remove("applicationName");
            config.Remove("name");
            config.Remove("commandTimeout");
            // Once the known keys are gone, any key left over is rejected, and only the first one
            // is named in the exception; for example, a passwordFormat attribute in the
            // configuration would be reported here.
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
            // Raises the ValidatingPassword event with isNewUser true before touching the
            // database; a handler that sets Cancel ends the call with InvalidPassword and a null
            // user.
            ValidatePasswordEventArgs args = new ValidatePasswordEventArgs(username, password, true);
            OnValidatingPassword(args);
            if (args.Cancel)
            {
                status = MembershipCreateStatus.InvalidPassword;
                return null;
            }

            List<OleDbParameter> cmdParams = new List<OleDbParameter>();
            // OLE DB binds these by position, so the order of the Add calls must match the
            // argument order of FN_USER_CREATE and the names are only labels. The profile columns
            // start as DBNull; the profile provider's FN_USER_SETPROFILE call sends values for the
            // same fields.
            cmdParams.Add(OleDbUtility.CreateInputParam("@UserName", OleDbType.VarChar, username));
            cmdParams.Add(OleDbUtility.CreateInputParam("@Name", OleDbType.VarChar, DBNull.Value));
            cmdParams.Add(OleDbUtility.CreateInputParam("@Lastname", OleDbType.VarChar, DBNull.Value));
            cmdParams.Add(OleDbUtility.CreateInputParam("@Password", OleDbType.VarChar, password));
            cmdParams.Add(OleDbUtility.CreateInputParam("@Company", OleDbType.VarChar, DBNull.Value));
            cmdParams.Add(OleDbUtility.CreateInputParam("@Address", OleDbType.VarChar, DBNull.Value));
            cmdParams.Add(OleDbUtility.CreateInputParam("@Tel", OleDbType.VarChar, DBNull.Value));
            cmdParams.Add(OleDbUtility.CreateInputParam("@Fax", OleDbType.VarChar, DBNull.Value));
            cmdParams.Add(OleDbUtility.CreateInputParam("@Mobile", OleDbType.VarChar, DBNull.Value));
            cmdParams.Add(OleDbUtility.CreateInputParam("@Email", OleDbType.VarChar, email));
            // Approval is sent as the text "true" or "false" rather than a boolean type;
            // UpdateUser uses the same encoding.
            cmdParams.Add(OleDbUtility.CreateInputParam("@Active", OleDbType.VarChar, isApproved ? "true" : "false"));

            bool result = OleDbAuacUtility.ExecuteBoolFunction(connection, CommandTimeout, "FN_USER_CREATE", cmdParams);
            // Any false result maps to ProviderError; this method never reports DuplicateUserName
            // or InvalidEmail itself.
            if (!result)
            {
                status = MembershipCreateStatus.ProviderError;
                return null;
            }

            status = MembershipCreateStatus.Success;

            // Reads the user back instead of building it from the arguments, so the returned
            // object holds whatever FN_USER_GET reports, including USER_ID. The result can be null
            // even though status is already Success.
            return GetUser(username, false);
        }

        public override bool ValidateUser(string username, string password)
        {
            List<OleDbParameter> cmdParams = new List<OleDbParameter>();
            cmdParams.Add(OleDbUtility.CreateInputParam("@UserName", OleDbType.VarChar, username));
            cmdParams.Add(OleDbUtility.CreateInputParam("@Password", OleDbType.VarChar, password));

            // The password is passed as entered, and the result of FN_USER_VALIDATE is returned
            // unchanged.
            return OleDbAuacUtility.ExecuteBoolFunction(connection, CommandTimeout, "FN_USER_VALIDATE", cmdParams);
        }

        public override bool ChangePassword(string username, string oldPassword, string newPassword)
        {
            List<OleDbParameter> cmdParams = new List<OleDbParameter>();
            cmdParams.Add(OleDbUtility.CreateInputParam("@UserName", OleDbType.VarChar, username));
            cmdParams.Add(OleDbUtility.CreateInputParam("@OldPassword", OleDbType.VarChar, oldPassword));
            cmdParams.Add(OleDbUtility.CreateInputParam("@NewPassword", OleDbType.VarChar, newPassword));

            // No check runs here; FN_USER_CHANGE_PASSWORD receives both the old and the new
            // password, and its result is returned.
            return OleDbAuacUtility.ExecuteBoolFunction(connection, CommandTimeout, "FN_USER_CHANGE_PASSWORD", cmdParams);
        }

        public override string ResetPassword(string username, string answer)
        {
            List<OleDbParameter> cmdParams = new List<OleDbParameter>();
            cmdParams.Add(OleDbUtility.CreateInputParam("@UserName", OleDbType.VarChar, username));

            // The new password comes back through the function's return parameter, typed VarChar.
            OleDbParameter param = OleDbUtility.ExecuteFunction(connection, CommandTimeout, "FN_USER_RESETPASSWORD", OleDbType.VarChar, cmdParams);
            // The as cast turns a DBNull or any other non-string return value into null rather
            // than throwing.
            string pwd = param.Value as string;

            return pwd;
        }

        public override bool DeleteUser(string username, bool deleteAllRelatedData)
        {
            List<OleDbParameter> cmdParams = new List<OleDbParameter>();
            cmdParams.Add(OleDbUtility.CreateInputParam("@UserName", OleDbType.VarChar, username));

            // The result of FN_USER_DELETE is returned as the success flag.
            return OleDbAuacUtility.ExecuteBoolFunction(connection, CommandTimeout, "FN_USER_DELETE", cmdParams);
        }

        public override void UpdateUser(MembershipUser user)
        {
            // A null user throws NullReferenceException on the first property access. Only name,
            // email, comment and approval are sent, so other changes to the MembershipUser are not
            // stored by this call.
            List<OleDbParameter> cmdParams = new List<OleDbParameter>();
            cmdParams.Add(OleDbUtility.CreateInputParam("@UserName", OleDbType.VarChar, user.UserName));
            cmdParams.Add(OleDbUtility.CreateInputParam("@Email", OleDbType.VarChar, user.Email));
            cmdParams.Add(OleDbUtility.CreateInputParam("@Comment", OleDbType.VarChar, user.Comment));
            cmdParams.Add(OleDbUtility.CreateInputParam("@IsApproved", OleDbType.VarChar, user.IsApproved ? "true" : "false"));

            bool value = OleDbAuacUtility.ExecuteBoolFunction(connection, CommandTimeout, "FN_USER_UPDATE", cmdParams);

            // A false result becomes a ProviderException, because UpdateUser has no return value
            // through which to report it.
            if (!value)
            {
                throw new ProviderException("Error updating user!");
            }
        }

        public override MembershipUser GetUser(string username, bool userIsOnline)
        {
            List<OleDbParameter> cmdParams = new List<OleDbParameter>();
            cmdParams.Add(OleDbUtility.CreateInputParam("@UserName", OleDbType.VarChar, username));

            // The question mark is the single positional slot for the user name. The same
            // five-column list appears in every lookup in this class and is handed to
            // ToMembershipUser, so the list and that conversion have to stay in step.
            DataSet ds = OleDbUtility.ExecuteTableValuedFunction(connection, CommandTimeout, 
                                                                             "select USER_ID, USERNAME, EMAIL, DESCRIPTION, ACTIV from table(FN_USER_GET(?))", 
                                                                             cmdParams);

            // A null DataSet yields null; otherwise the conversion is left to ToMembershipUser.
            if (ds != null)
            {
                MembershipUser mu = OleDbAuacUtility.ToMembershipUser(this.Name, ds);
                return mu;
            }
            else
            {
                return null;
            }
        }

        //
        // MembershipProvider.GetUser(providerUserKey, isOnline)
        //
        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
        {
            List<OleDbParameter> cmdParams = new List<OleDbParameter>();
            // The key is bound as Integer, so callers must pass a value that converts to an
            // integer USER_ID.
            cmdParams.Add(OleDbUtility.CreateInputParam("@UserID", OleDbType.Integer, providerUserKey));

            DataSet ds = OleDbUtility.ExecuteTableValuedFunction(connection, CommandTimeout,
                                                                             "select USER_ID, USERNAME, EMAIL, DESCRIPTION, ACTIV from table(FN_USER_GETBYUSERID(?))",
                                                                             cmdParams);

            if (ds != null)
            {
                MembershipUser mu = OleDbAuacUtility.ToMembershipUser(this.Name, ds);
                return mu;
            }
            else
            {
                return null;
            }

        }

        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
        {
            List<OleDbParameter> cmdParams = new List<OleDbParameter>();
            // Both paging values go straight to FN_USER_GETALL with no range check here, so a
            // negative index or a zero page size reaches the database as it is.
            cmdParams.Add(OleDbUtility.CreateInputParam("@PageIndex", OleDbType.Integer, pageIndex));
            cmdParams.Add(OleDbUtility.CreateInputParam("@PageSize", OleDbType.Integer, pageSize));

            DataSet ds = OleDbUtility.ExecuteTableValuedFunction(connection, CommandTimeout,
                                                                             "select USER_ID, USERNAME, EMAIL, DESCRIPTION, ACTIV from table(FN_USER_GETALL(?,?))",
                                                                             cmdParams);

            // A separate call counts all users on its own connection, so the count and the page
            // come from two different queries.
            OleDbParameter dbTC = OleDbUtility.ExecuteFunction(connection, CommandTimeout, "FN_USER_COUNT", OleDbType.Integer);
            // The unboxing cast needs FN_USER_COUNT to return a boxed int; a DBNull or any other
            // numeric type throws InvalidCastException. totalRecords is set before the null check,
            // so it is filled even when null is returned.
            totalRecords = (int)dbTC.Value;

            if (ds != null)
            {
                MembershipUserCollection users = OleDbAuacUtility.ToMembershipUserCollection(this.Name, ds);
                
                return users;
            }
            else
            {
                return null;
            }
        }

        //
        // MembershipProvider.FindUsersByEmail
        //

        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            List<OleDbParameter> cmdParams = new List<OleDbParameter>();
            cmdParams.Add(OleDbUtility.CreateInputParam("@EmailToMatch", OleDbType.VarChar, emailToMatch));
            cmdParams.Add(OleDbUtility.CreateInputParam("@PageIndex", OleDbType.Integer, pageIndex));
            cmdParams.Add(OleDbUtility.CreateInputParam("@PageSize", OleDbType.Integer, pageSize));

            DataSet ds = OleDbUtility.ExecuteTableValuedFunction(connection, CommandTimeout,
                                                                             "select USER_ID, USERNAME, EMAIL, DESCRIPTION, ACTIV from table(FN_USER_FINDBYEMAIL(?,?,?))",
                                                                             cmdParams);

            if (ds != null)
            {
                MembershipUserCollection users = OleDbAuacUtility.ToMembershipUserCollection(this.Name, ds);
                // Here totalRecords is the number of users in the returned collection, not a
                // separate total; for example, if the function returns a page of 10 out of 25
                // matches, totalRecords is 10.
                totalRecords = users.Count;

                return users;
            }
            else
            {
                // -1 signals that no DataSet came back.
                totalRecords = -1;
                return null;
            }
        }

        //
        // MembershipProvider.FindUsersByName
        //

        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            List<OleDbParameter> cmdParams = new List<OleDbParameter>();
            // Uses the same parameter order and the same totalRecords rule as FindUsersByEmail;
            // the match text is passed untouched, so FN_USER_FINDBYUSERNAME decides how it
            // matches.
            cmdParams.Add(OleDbUtility.CreateInputParam("@UsernameToMatch", OleDbType.VarChar, usernameToMatch));
            cmdParams.Add(OleDbUtility.CreateInputParam("@PageIndex", OleDbType.Integer, pageIndex));
            cmdParams.Add(OleDbUtility.CreateInputParam("@PageSize", OleDbType.Integer, pageSize));

            DataSet ds = OleDbUtility.ExecuteTableValuedFunction(connection, CommandTimeout,
                                                                             "select USER_ID, USERNAME, EMAIL, DESCRIPTION, ACTIV from table(FN_USER_FINDBYUSERNAME(?,?,?))",
                                                                             cmdParams);

            if (ds != null)
            {
                MembershipUserCollection users = OleDbAuacUtility.ToMembershipUserCollection(this.Name, ds);
                totalRecords = users.Count;

                return users;
            }
            else
            {
                totalRecords = -1;
                return null;
            }
        }

        public override bool EnablePasswordRetrieval
        {
            get { return false; }
        }

        /// <summary>
        /// These limits return -1 and PasswordStrengthRegularExpression returns an empty string;
        /// none of them is read from configuration or checked in CreateUser or ChangePassword.
        /// </summary>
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

        /// <summary>
        /// Only forwards to the base, which raises the ValidatingPassword event whose Cancel flag
        /// CreateUser checks.
        /// </summary>
        protected override void OnValidatingPassword(ValidatePasswordEventArgs e)
        {
            base.OnValidatingPassword(e);
        }

        public override bool UnlockUser(string userName)
        {
            throw new NotImplementedException();
        }
    }
}
