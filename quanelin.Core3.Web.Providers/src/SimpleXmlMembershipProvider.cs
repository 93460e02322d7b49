/*
 * Implements ASP.NET membership over one XML file whose users are add elements under
 * metadata/users, with username, password, email, active and comment attributes. Initialize must
 * run first, fixing the password format and the file, which must already exist. Every read
 * reparses the file, through XPath or, in ValidateUser, a DataSet. Every write loads it into
 * XPathStore, touches nodes addressed by XPath built with xpathLiteral, and calls SaveSettings. In
 * Hashed format, passwords are written by ConfigUtility.GetPasswordHash and checked by
 * passwordMatches; other formats store and compare them as given.
 */
using System;
using System.Configuration.Provider;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Web.Configuration;
using System.Web.Security;
using System.Xml;
using System.Xml.XPath;

namespace quanelin.Core3.Web.Providers
{
    public class SimpleXmlMembershipProvider : MembershipProvider
    {
        #region Properties

        /// <summary>
        /// Set in Initialize from applicationName or the default name; no query in this class is
        /// scoped by it.
        /// </summary>
        private string _AppName;
        private MembershipPasswordFormat _PasswordFormat;
        /// <summary>
        /// The users file, checked to exist in Initialize; every call opens it again by FullName.
        /// </summary>
        private FileInfo _filePath;

        public override string ApplicationName { get { return _AppName; } set { _AppName = value; } }

        public override MembershipPasswordFormat PasswordFormat
        {
            get { return _PasswordFormat; }
        }

        public override bool EnablePasswordReset
        {
            get { return true; }
        }

        #endregion

        #region MembershipProvider methods

        /// <summary>
        /// Order matters: the description default must be in config before base.Initialize, and
        /// recognised keys are removed only after all are read, so the final check sees only
        /// unknown attributes.
        /// </summary>
        public override void Initialize(string name, System.Collections.Specialized.NameValueCollection config)
        {
            if (config == null)
                throw new ArgumentNullException("config");

            if (String.IsNullOrEmpty(name))
                name = "SimpleXmlMembershipProvider";

            // ConfigUtility.GetString returns the key itself, so the default description is the
            // literal text "SimpleXmlMembershipProvider_description".
            if (String.IsNullOrEmpty(config["description"]))
            {
                config.Remove("description");
                config.Add("description", ConfigUtility.GetString("SimpleXmlMembershipProvider_description"));
            }

            // Initialize the abstract base class.
            base.Initialize(name, config);

            // Initialize appName.
            _AppName = config["applicationName"];

            if (String.IsNullOrEmpty(_AppName))
                _AppName = ConfigUtility.GetDefaultAppName();

            if (_AppName.Length > 256)
                throw new ProviderException(ErrorMessages.GetString("Provider_application_name_too_long"));

            // Initialize PasswordFormat.
            string passwordFormat = config["passwordFormat"];
            // A missing passwordFormat means Hashed. The switch is case-sensitive, so "hashed"
            // throws Provider_bad_password_format.
            if (passwordFormat == null)
                passwordFormat = "Hashed";

            switch (passwordFormat)
            {
                case "Clear":
                    _PasswordFormat = MembershipPasswordFormat.Clear;
                    break;
                case "Encrypted":
                    _PasswordFormat = MembershipPasswordFormat.Encrypted;
                    break;
                case "Hashed":
                    _PasswordFormat = MembershipPasswordFormat.Hashed;
                    break;
                default:
                    throw new ProviderException(ErrorMessages.GetString("Provider_bad_password_format"));
            }

            if (PasswordFormat == MembershipPasswordFormat.Hashed && EnablePasswordRetrieval)
                throw new ProviderException(ErrorMessages.GetString("Provider_can_not_retrieve_hashed_password"));

            // filepath is required and must exist; a "~" path is mapped through the current
            // request.
            _filePath = ConfigUtility.GetFileInfo(config["filepath"], true, true);

            // Throw an exception if unrecognized attributes remain.
            config.Remove("applicationName");
            config.Remove("passwordFormat");
            config.Remove("name");
            config.Remove("filepath");

            // Only the first leftover key is reported, as in ConfigUtility.ClearAndCheckConfig.
            if (config.Count > 0)
            {
                string attribUnrecognized = config.GetKey(0);
                if (!String.IsNullOrEmpty(attribUnrecognized))
                    throw new ProviderException(ErrorMessages.GetString("Provider_unrecognized_attribute", new object[] { attribUnrecognized }));
            }
        } // [Initialize]

        /// <summary>
        /// Doubles single quotes for a DataTable.Select string literal, e.g. O'Neil becomes
        /// O''Neil, so the name cannot end the literal early.
        /// </summary>
        static string escapeFilterValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// XPath 1.0 literals have no escape character, so the value is quoted with whichever quote
        /// it lacks, and a value holding both is split into concat. Example: a"b'c becomes
        /// concat("a",'"',"b'c"). Null becomes "", which matches only empty attributes.
        /// </summary>
        static string xpathLiteral(string value)
        {
            if (value == null)
                return "\"\"";
            if (!value.Contains("\""))
                return "\"" + value + "\"";
            if (!value.Contains("'"))
                return "'" + value + "'";
            return "concat(\"" + value.Replace("\"", "\",'\"',\"") + "\")";
        }

        /// <summary>
        /// DataSet inference makes each add element a row of table "add", with users_Id linking it
        /// to its users parent; 0 keeps rows under the first users element. A user passes if any
        /// matching row has the right password and is not marked inactive, and exceptions propagate
        /// unchanged.
        /// </summary>
        public override bool ValidateUser(string username, string password)
        {
            try
            {
                DataSet ds = new DataSet();
                ds.ReadXml(_filePath.FullName);
                // user names and passwords as exact as the other methods' XPath compares them
                ds.CaseSensitive = true;
                DataRow[] rows = ds.Tables["add"].Select(string.Format("users_Id=0 AND username='{0}'", escapeFilterValue(username)));

                // a user whose active flag is false (as createUser reads it) does not log on
                bool active;
                return rows != null && rows.Any(r => passwordMatches(password, r["password"] as string)
                    && !(r.Table.Columns.Contains("active") && bool.TryParse(r["active"] as string, out active) && !active));
            }
            catch
            {
                throw;
            }
        } // [ValidateUser]

        /// <summary>
        /// Hashed format compares through VerifyPasswordHash, which also accepts the older MD5 hex,
        /// and a missing stored password fails; other formats need an exact, case-sensitive match.
        /// </summary>
        bool passwordMatches(string password, string storedPassword)
        {
            if (PasswordFormat == MembershipPasswordFormat.Hashed)
                return ConfigUtility.VerifyPasswordHash(password, storedPassword);
            return password == storedPassword;
        }

        /// <summary>
        /// The username doubles as the provider user key, which is why GetUser(object) casts the
        /// key back to a string. A missing or unparsable active attribute counts as approved, the
        /// user is never locked out, and all dates are DateTime.MinValue.
        /// </summary>
        MembershipUser createUser(XPathNodeIterator nodeIter)
        {
            // 20120607 added active
            bool isActive = true;
            if (!bool.TryParse(nodeIter.Current.GetAttribute("active", nodeIter.Current.NamespaceURI), out isActive))
            {
                isActive = true;
            }
            string email = nodeIter.Current.GetAttribute("email", nodeIter.Current.NamespaceURI);
            string username = nodeIter.Current.GetAttribute("username", nodeIter.Current.NamespaceURI);
            string comment = nodeIter.Current.GetAttribute("comment", nodeIter.Current.NamespaceURI);
            return new MembershipUser(Name, username, username, email, null, comment, isActive, false,
                DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue);

        }

        /// <summary>
        /// Returns the first add element with exactly that username, or null. Any failure, such as
        /// a missing file or bad XML, is rethrown as ProviderException "ProviderError" with the
        /// cause inside.
        /// </summary>
        public override MembershipUser GetUser(string username, bool userIsOnline)
        {
            try
            {
                XPathDocument xDoc = new XPathDocument(_filePath.FullName);
                XPathNodeIterator ni = xDoc.CreateNavigator().Select(
                    String.Format(@"//metadata/users/add[@username={0}]", xpathLiteral(username)));

                MembershipUser user = null;
                if (ni.MoveNext())
                {
                    user = createUser(ni);
                }
                return user;
            }
            catch (Exception e)
            {
                throw new ProviderException("ProviderError", e);
            }
        } // [GetUser]

        /// <summary>
        /// Keys are usernames, as set in createUser; a non-string key becomes null and so matches
        /// only an element with an empty username.
        /// </summary>
        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
        {
            return GetUser(providerUserKey as string, userIsOnline);
        } // [GetUser]

        /// <summary>
        /// Duplicate usernames count once, the first element wins, and totalRecords is the number
        /// of distinct names. Positions are 1-based, so pageIndex 2 with pageSize 10 keeps names 21
        /// to 30; the long casts keep pageIndex * pageSize from overflowing int.
        /// </summary>
        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
        {
            try
            {
                MembershipUserCollection users = new MembershipUserCollection();
                XPathDocument xDoc = new XPathDocument(_filePath.FullName);
                XPathNavigator nav = xDoc.CreateNavigator();
                XPathNodeIterator ni = nav.Select("//metadata/users/add");
                {
                    System.Collections.Generic.List<string> usernames = new System.Collections.Generic.List<string>();
                    while (ni.MoveNext())
                    {
                        string username = ni.Current.GetAttribute("username", nav.NamespaceURI);
                        if (!usernames.Contains(username))
                        {
                            usernames.Add(username);
                            // only the users of the requested page
                            if (usernames.Count > (long)pageIndex * pageSize && usernames.Count <= ((long)pageIndex + 1) * pageSize)
                                users.Add(createUser(ni));
                        }
                    }
                    totalRecords = usernames.Count;
                }
                return users;
            }
            catch (Exception e)
            {
                throw new ProviderException("ProviderError", e);
            }
        } // [GetAllUsers]

        /// <summary>
        /// Same distinct-name paging as GetAllUsers, over elements whose email equals emailToMatch
        /// exactly; no wildcard is applied.
        /// </summary>
        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            try
            {
                MembershipUserCollection users = new MembershipUserCollection();
                XPathDocument xDoc = new XPathDocument(_filePath.FullName);
                XPathNavigator nav = xDoc.CreateNavigator();
                XPathNodeIterator ni = nav.Select(
                    String.Format(@"//metadata/users/add[@email={0}]", xpathLiteral(emailToMatch)));
                {
                    System.Collections.Generic.List<string> usernames = new System.Collections.Generic.List<string>();
                    while (ni.MoveNext())
                    {
                        string username = ni.Current.GetAttribute("username", nav.NamespaceURI);
                        if (!usernames.Contains(username))
                        {
                            usernames.Add(username);
                            // only the users of the requested page
                            if (usernames.Count > (long)pageIndex * pageSize && usernames.Count <= ((long)pageIndex + 1) * pageSize)
                                users.Add(createUser(ni));
                        }
                    }
                    totalRecords = usernames.Count;
                }
                return users;
            }
            catch (Exception e)
            {
                throw new ProviderException("ProviderError", e);
            }
        } // [FindUsersByEmail]

        /// <summary>
        /// Exact username match with no wildcard, so the result holds at most one distinct user and
        /// totalRecords is 0 or 1.
        /// </summary>
        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            try
            {
                MembershipUserCollection users = new MembershipUserCollection();
                XPathDocument xDoc = new XPathDocument(_filePath.FullName);
                XPathNavigator nav = xDoc.CreateNavigator();
                XPathNodeIterator ni = nav.Select(
                    String.Format(@"//metadata/users/add[@username={0}]", xpathLiteral(usernameToMatch)));
                {
                    System.Collections.Generic.List<string> usernames = new System.Collections.Generic.List<string>();
                    while (ni.MoveNext())
                    {
                        string username = ni.Current.GetAttribute("username", nav.NamespaceURI);
                        if (!usernames.Contains(username))
                        {
                            usernames.Add(username);
                            // only the users of the requested page
                            if (usernames.Count > (long)pageIndex * pageSize && usernames.Count <= ((long)pageIndex + 1) * pageSize)
                                users.Add(createUser(ni));
                        }
                    }
                    totalRecords = usernames.Count;
                }

                return users;
            }
            catch (Exception e)
            {
                throw new ProviderException("ProviderError", e);
            }
        } // [FindUsersByName]

        /// <summary>
        /// The first element with that exact email wins, and no match returns null. Unlike GetUser,
        /// file or XML errors propagate unwrapped.
        /// </summary>
        public override string GetUserNameByEmail(string email)
        {
            XPathDocument xDoc = new XPathDocument(_filePath.FullName);
            XPathNodeIterator ni = xDoc.CreateNavigator().Select(
                String.Format(@"//metadata/users/add[@email={0}]", xpathLiteral(email)));

            string username = null;
            if (ni.MoveNext())
            {
                username = createUser(ni).UserName;
            }
            return username;
        } // [GetUserNameByEmail]

        /// <summary>
        /// passwordQuestion, passwordAnswer and providerUserKey are not stored, and isApproved
        /// becomes the active attribute. Any exception, before or after the save, sets
        /// ProviderError and returns null.
        /// </summary>
        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion,
            string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status)
        {
            MembershipUser membershipUser = null;
            try
            {
                // Hashing before the store is opened means the plain text is never written in
                // Hashed format.
                if (PasswordFormat == MembershipPasswordFormat.Hashed)
                    password = ConfigUtility.GetPasswordHash(password);

                quanelin.Core3.Web.Providers.XPathStore xStore = new Core3.Web.Providers.XPathStore(_filePath.FullName);
                string userLiteral = xpathLiteral(username);
                // an existing user is left as it is
                if (xStore.QuerySelectNode(String.Format(@"//metadata/users/add[@username={0}]", userLiteral)).Count > 0)
                {
                    status = MembershipCreateStatus.DuplicateUserName;
                    return null;
                }
                xStore.QueryCreatNode(String.Format(@"//metadata/users/add[@username={0}]", userLiteral));
                xStore.QueryCreatNode(String.Format(@"//metadata/users/add[@username={0}]/@password", userLiteral)).Value = password;
                xStore.QueryCreatNode(String.Format(@"//metadata/users/add[@username={0}]/@email", userLiteral)).Value = email;
                // Written as lowercase "true" or "false", which createUser and ValidateUser read
                // back with bool.TryParse.
                xStore.QueryCreatNode(String.Format(@"//metadata/users/add[@username={0}]/@active", userLiteral)).Value = isApproved.ToString().ToLowerInvariant();
                xStore.SaveSettings();
                // Rereads the saved file, so the returned user reflects what was written.
                membershipUser = GetUser(username, false);
                status = MembershipCreateStatus.Success;
            }
            catch
            {
                status = MembershipCreateStatus.ProviderError;
            }
            return membershipUser;
        } // [CreateUser]

        /// <summary>
        /// Writes email, approval and comment for the element named by user.UserName; the password
        /// is left alone, and any exception propagates.
        /// </summary>
        public override void UpdateUser(MembershipUser user)
        {
            try
            {
                string username = user.UserName;
                quanelin.Core3.Web.Providers.XPathStore xStore = new Core3.Web.Providers.XPathStore(_filePath.FullName);
                string userLiteral = xpathLiteral(username);
                xStore.QueryCreatNode(String.Format(@"//metadata/users/add[@username={0}]/@email", userLiteral)).Value = user.Email;
                xStore.QueryCreatNode(String.Format(@"//metadata/users/add[@username={0}]/@active", userLiteral)).Value = user.IsApproved.ToString().ToLowerInvariant();
                xStore.QueryCreatNode(String.Format(@"//metadata/users/add[@username={0}]/@comment", userLiteral)).Value = user.Comment;
                xStore.SaveSettings();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// deleteAllRelatedData is ignored. True means the store calls completed without throwing,
        /// and any exception gives false.
        /// </summary>
        public override bool DeleteUser(string username, bool deleteAllRelatedData)
        {
            try
            {
                quanelin.Core3.Web.Providers.XPathStore xStore = new Core3.Web.Providers.XPathStore(_filePath.FullName);
                xStore.QueryDeleteNode(String.Format(@"//metadata/users/add[@username={0}]", xpathLiteral(username)));
                xStore.SaveSettings();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The old password is checked against the first matching element's password attribute
        /// under the same rules as ValidateUser, but the active flag is not consulted. Returns
        /// false for an unknown user or a wrong old password, and other exceptions propagate.
        /// </summary>
        public override bool ChangePassword(string username, string oldPassword, string newPassword)
        {
            if (PasswordFormat == MembershipPasswordFormat.Hashed)
            {
                newPassword = ConfigUtility.GetPasswordHash(newPassword);
            }
            quanelin.Core3.Web.Providers.XPathStore xStore = new Core3.Web.Providers.XPathStore(_filePath.FullName);
            XmlNodeList query = xStore.QuerySelectNode(String.Format(@"//metadata/users/add[@username={0}]", xpathLiteral(username)));
            if (query != null && query.Count > 0 && passwordMatches(oldPassword, ((XmlElement)query[0]).GetAttribute("password")))
            {
                query[0].Attributes["password"].Value = newPassword;
                xStore.SaveSettings();
                return true;
            }
            return false;
        }

        /// <summary>
        /// answer is ignored. MinRequiredPasswordLength returns -1 here, so the bounds passed are 8
        /// and 13. In Hashed format the file gets the hash, while the caller receives the plain
        /// password. An unknown user throws with the message "Provider_user_not_found / 1 / name".
        /// </summary>
        public override string ResetPassword(string username, string answer)
        {
            int passwordlength = MinRequiredPasswordLength > 0 ? MinRequiredPasswordLength : 8;
            string newPassword = RandomPassword.Generate(passwordlength, passwordlength + 5);
            string newPasswordHash = PasswordFormat == MembershipPasswordFormat.Hashed ? ConfigUtility.GetPasswordHash(newPassword) : newPassword;

            quanelin.Core3.Web.Providers.XPathStore xStore = new Core3.Web.Providers.XPathStore(_filePath.FullName);
            XmlNodeList query = xStore.QuerySelectNode(String.Format(@"//metadata/users/add[@username={0}]", xpathLiteral(username)));
            if (query != null && query.Count > 0)
            {
                query[0].Attributes["password"].Value = newPasswordHash;
                xStore.SaveSettings();
                return newPassword;
            }
            throw new ProviderException(ErrorMessages.GetString("Provider_user_not_found", username));
        }

        #endregion

        #region Not Implemented...

        /// <summary>
        /// Initialize tests this together with the Hashed format.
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

        /// <summary>
        /// ResetPassword treats this -1 as unset and uses 8 instead.
        /// </summary>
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

        public override string GetPassword(string username, string answer)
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

        protected override void OnValidatingPassword(ValidatePasswordEventArgs e)
        {
        }

        public override bool UnlockUser(string userName)
        {
            throw new NotImplementedException();
        }
        #endregion // Not Implemented...
    }
}
