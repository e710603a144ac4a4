/*
 * Wraps remote user, share, storage, quota and account-metadata operations as typed calls, and
 * changes recurring billing profiles through the Payflow SDK. Most calls write a small XML request
 * with an XmlTextWriter over a MemoryStream, read it back as text and post it with the inherited
 * HttpPost to a path under UserEndPoint. A reply that is not of the expected type becomes a failed
 * result whose Reason is the reply when it is a string. Login stores the returned cookie on the
 * instance before its follow-up lookups. The upgrade methods chain an account-info read, a billing
 * inquiry, a billing change and an account-info write.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;

using user;
using System.Web;

namespace VelteZo
{
    /// <summary>
    /// Declares no fields of its own; the state it touches is inherited. The constructor sets
    /// WcfEndPoint, a successful login sets x_glad_token, and login assigns x_glad_sys_token before
    /// its per-domain lookups. Both tokens stay assigned on the instance after User_UserLogin
    /// returns, so any later call through the same object runs with them already set.
    /// </summary>
    public class UserMgmtLib : WcfClientLibBase
    {
        /// <summary>
        /// Lowercase boolean text written into every flag element built from the TRUE/FALSE pair.
        /// Replies are compared against TRUE case-insensitively, so a stored value of True or TRUE
        /// also counts as true.
        /// </summary>
        protected const string TRUE = "true";
        protected const string FALSE = "false";

        /// <summary>
        /// Chooses the service root once, at construction. A null argument takes the current
        /// load-balancer node's m_UserManagementRoot, and when that is null too, a fixed local
        /// address on port 8080 is used. Any non-null argument, even an empty string, is used
        /// exactly as given.
        /// </summary>
        public UserMgmtLib(string _WcfEndPoint = null)
        {
            if (_WcfEndPoint == null)
            {
                // GetCurrentNode is dereferenced without a check, so it has to return a node
                // whenever no endpoint is passed in.
                string defaultNode = user.LoadBalancer.GetCurrentNode().m_UserManagementRoot;

                if (defaultNode == null)
                    WcfEndPoint = "http://localhost:8080/rest/";
                else
                    WcfEndPoint = defaultNode;
            }
            else
            {
                WcfEndPoint = _WcfEndPoint;
            }
        }

        /// <summary>
        /// Looks up the home-storage service entry for a user through a GetMeta call with the name
        /// from HomeStorageServiceString and the tag service_storage. A failed lookup or an empty
        /// MetaList yields null rather than an empty descriptor.
        /// </summary>
        public user.VelteZoDescriptor User_GetHomeStorage(string DomainUser)
        {
            user.MetaResult _result = this.User_GetMeta(DomainUser, user.Common.HomeStorageServiceString, "service_storage");
            if (_result.Success == false || _result.MetaList.Count == 0)
                return null;

            // Only the first entry is used, and any further entries with the same name and tag are
            // ignored. Its Value holds XML that fromXml loads into the new descriptor.
            string val = _result.MetaList[0].Value;
            user.VelteZoDescriptor meta = new VelteZoDescriptor();
            meta.fromXml(val);

            return meta;
        }
        /// <summary>
        /// Posts a DeleteUser request. Email is left out when null. Delete is always sent as the
        /// lowercase text true or false, so the request carries the flag in every case.
        /// </summary>
        public user.Result User_DeleteUser(string Email, bool Delete)
        {
            string url = UserEndPoint + "deleteuser";

            // Request pattern shared by the POST methods. The parameterless UTF8Encoding writes no
            // byte-order mark, so the text read back from the stream starts directly with the XML
            // declaration that WriteStartDocument produces.
            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding()))
            {
                writer.WriteStartDocument();
                // The root element names the operation and sits in the namespace passed here.
                // Every request in the class uses this same namespace string.
                writer.WriteStartElement("DeleteUser", "http://tempuri.org/");
                if (Email != null)
                {
                    writer.WriteElementString("Email", Email);
                }

                if (Delete == true)
                {
                    writer.WriteElementString("Delete", TRUE);
                }
                else
                {
                    writer.WriteElementString("Delete", FALSE);
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
                // Flush pushes the writer's buffered output into the MemoryStream; without it, the
                // read-back below could miss the end of the document.
                writer.Flush();

                // Writing leaves the stream positioned at its end, so rewinding is required;
                // reading from the end would give an empty message.
                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    user.Result result = new user.Result();
                    // HttpPost receives the path, the XML text, the type it should produce and the
                    // name of the reply element holding the result. For every POST in the class,
                    // that name is the request's root element name with Result appended, here
                    // DeleteUserResult.
                    Object _ret = HttpPost(url, message, result.GetType(), "DeleteUserResult");

                    // The writer is closed once the message has been read; the enclosing using
                    // blocks dispose it and the stream again on exit.
                    writer.Close();
                    user.Result _newret = _ret as user.Result;
                    // A reply of any other type counts as failure. The fresh result is marked
                    // unsuccessful, and Reason takes the reply only when it is a string, so a null
                    // reply or an object of another type leaves Reason null. Most methods below
                    // repeat this fallback.
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    return _newret;
                }
            }
        }

        /// <summary>
        /// Lists shares for a user through a GET. Guid.Empty means no uid parameter at all, so the
        /// request goes to sysenumshare with no query string.
        /// </summary>
        public user.ShareForSysResult SysEnumShareForUser(Guid UserGuid)
        {
            string url = UserEndPoint + "sysenumshare";

            if (UserGuid != Guid.Empty)
            {
                // Guid.ToString() gives the 36-character hyphenated form without braces, so the
                // braces are added here. The parameter reads uid={ followed by that form and a
                // closing brace, and is not URL-encoded.
                url = url + "?uid={" + UserGuid.ToString() + "}";
            }

            user.ShareForSysResult result = new user.ShareForSysResult();
            Object _ret = HttpGet(url, result.GetType(), "SysEnumShareForUserResult");

            user.ShareForSysResult _newret = _ret as user.ShareForSysResult;
   
            if (_newret == null)
            {
                result.Success = false;
                result.Reason = _ret as string;
                return result;
            }

            // Returns the same object as _newret, reached through a second cast.
            return _ret as user.ShareForSysResult;
        }

        /// <summary>
        /// Lists users via GET. noroot is always the first query parameter, so a pattern is joined
        /// with an ampersand. Example: NoRoot false and Pattern "a b" give
        /// enumuser?noroot=false&amp;p=a+b, while a null or empty Pattern adds nothing.
        /// </summary>
        public user.EnumUserResult User_EnumUser(bool NoRoot = true, string Pattern = null)
        {
            string url = UserEndPoint + "enumuser";

            if (NoRoot != false)
            {
                url += "?noroot=true";
            }
            else
            {
                url += "?noroot=false";
            }

            if (string.IsNullOrEmpty(Pattern) == false)
            {
                // UrlEncode turns spaces into plus signs and escapes characters such as & and =,
                // so the pattern cannot split into extra query parameters.
                url = url + "&p=" + HttpUtility.UrlEncode(Pattern);
            }

            user.EnumUserResult result = new user.EnumUserResult();
            Object _ret = HttpGet(url, result.GetType(), "EnumUserResult");

            user.EnumUserResult _newret = _ret as user.EnumUserResult;

            if (_newret == null)
            {
                result.Success = false;
                result.Reason = _ret as string;
                return result;
            }
   
            return _newret;
        }

        /// <summary>
        /// Searches users through sysenumuser, but only for a non-empty pattern. With a null or
        /// empty Pattern no request is sent, and the freshly constructed result is returned
        /// untouched, with whatever defaults EnumUserResult gives it.
        /// </summary>
        public user.EnumUserResult User_SysEnumUser(string Pattern)
        {
            string url = UserEndPoint + "sysenumuser";

            user.EnumUserResult result = new EnumUserResult();
            if (string.IsNullOrEmpty(Pattern) == false)
            {
                // Here p is the first parameter, so it follows a question mark, unlike
                // User_EnumUser where it follows noroot.
                url = url + "?p=" + HttpUtility.UrlEncode(Pattern);
            }
            else
            {
                return result;
            }

            Object _ret = HttpGet(url, result.GetType(), "SysEnumUserResult");

            user.EnumUserResult _newret = _ret as user.EnumUserResult;

            if(_newret == null)
            {
                result.Success = false;
                result.Reason = _ret as string;
                return result;
            }

            return _newret;
        }

        /// <summary>
        /// Fetches the account-info name/value list. A null DomainUser leaves the element out.
        /// User_UserLogin and the three upgrade methods call it that way and then read MetaList by
        /// case-insensitive names.
        /// </summary>
        public user.MetaResult User_GetAccountInfo(string DomainUser)
        {
            string url = UserEndPoint + "getacctinfo";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("GetAccountInfo", "http://tempuri.org/");
                if (DomainUser != null)
                {
                    writer.WriteElementString("DomainUser", DomainUser);
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    user.MetaResult result = new user.MetaResult();
                    Object _ret = HttpPost(url, message, result.GetType(), "GetAccountInfoResult");

                    user.MetaResult _newret = _ret as user.MetaResult;
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    // On the success path the writer is closed before returning; the failure path
                    // above leaves closing to the using blocks.
                    writer.Close();
                    return _ret as user.MetaResult;

                }
            }
        }

       
        /// <summary>
        /// Returns the first acct_info value for Name, with no DomainUser element in the request.
        /// It returns null when the call failed or found nothing, so the caller cannot tell those
        /// two cases apart.
        /// </summary>
        public string User_GetAcctInfoMeta(string Name)
        {
            user.MetaResult res =  User_GetMeta(null, Name, "acct_info");
            if (res == null || res.Success == false || res.MetaList.Count == 0)
                return null;

            return res.MetaList[0].Value;
        }

        /// <summary>
        /// Same lookup for a given DomainUser. User_UserLogin passes a non-admin user's DomainId as
        /// text here to read AccountProdType.
        /// </summary>
        public string User_GetAcctInfoMeta(string DomainUser, string Name)
        {
            user.MetaResult res = User_GetMeta(DomainUser, Name, "acct_info");
            if (res == null || res.Success == false || res.MetaList.Count == 0)
                return null;

            return res.MetaList[0].Value;
        }

        /// <summary>
        /// Core metadata read, used by User_GetHomeStorage, both User_GetAcctInfoMeta overloads and
        /// login. DomainUser, Name and Tag are each left out when null and otherwise written in
        /// that order, so a request carries only the arguments supplied.
        /// </summary>
        public user.MetaResult User_GetMeta(string DomainUser, string Name, string Tag)
        {
            string url = UserEndPoint + "getmeta";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("GetMeta", "http://tempuri.org/");
                if (DomainUser != null)
                {
                    writer.WriteElementString("DomainUser", DomainUser);
                }

                if (Name != null)
                {
                    writer.WriteElementString("Name", Name);
                }

                if (Tag != null)
                {
                    writer.WriteElementString("Tag", Tag);
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    user.MetaResult result = new user.MetaResult();
                    Object _ret = HttpPost(url, message, result.GetType(), "GetMetaResult");

                    user.MetaResult _newret = _ret as user.MetaResult;

                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    writer.Close();
                    return _ret as user.MetaResult;

                }
            }
        }

        /// <summary>
        /// Writes one metadata entry. As in User_GetMeta, each field is omitted when null, so
        /// passing a null value sends a PutMeta with no Value element at all rather than an empty
        /// one.
        /// </summary>
        public user.Result User_PutMeta(string DomainUser, 
            string name,
            string value,
            string tag)
        {
            string url = UserEndPoint + "putmeta";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("PutMeta", "http://tempuri.org/");
                if (DomainUser != null)
                {
                    writer.WriteElementString("DomainUser", DomainUser);
                }

                if (name != null)
                {
                    writer.WriteElementString("Name", name);
                }

                if (value != null)
                {
                    writer.WriteElementString("Value", value);
                }

                if (tag != null)
                {
                    writer.WriteElementString("Tag", tag);
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    user.Result result = new user.Result();
                    Object _ret = HttpPost(url, message, result.GetType(), "PutMetaResult");

                    writer.Close();
                    user.Result _newret = _ret as user.Result;
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    return _newret;
                }
            }
        }

        /// <summary>
        /// Deletes metadata. Unlike User_GetMeta and User_PutMeta, it drops empty strings as well
        /// as nulls. It writes Value before Tag, so the element order differs from PutMeta.
        /// </summary>
        public user.Result User_DeleteMeta(string DomainUser, string Name, string Tag, string Value)
        {
            string url = UserEndPoint + "deletemeta";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("DeleteMeta", "http://tempuri.org/");
                if (!string.IsNullOrEmpty(DomainUser))
                {
                    writer.WriteElementString("DomainUser", DomainUser);
                }

                if (!string.IsNullOrEmpty(Name))
                {
                    writer.WriteElementString("Name", Name);
                }

                if (!string.IsNullOrEmpty(Value))
                {
                    writer.WriteElementString("Value", Value);
                }

                if (!string.IsNullOrEmpty(Tag))
                {
                    writer.WriteElementString("Tag", Tag);
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    user.Result result = new user.Result();
                    Object _ret = HttpPost(url, message, result.GetType(), "DeleteMetaResult");

                    writer.Close();
                    user.Result _newret = _ret as user.Result;
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    return _newret;
                }
            }
        }

        /// <summary>
        /// Creates a user with a description. Text fields are omitted when null, and both flags are
        /// always sent as lowercase true or false. The AcctInfo element follows CreateHomeDir,
        /// appearing only when the list has entries, and Desc comes last.
        /// </summary>
        public user.Result User_CreateUserEx(
            string FirstName,
            string LastName,
            string Email,
            string Password,
            bool IsAdmin,
            bool CreateHomeDir,
            List<user.NamedValue> AcctInfo,
            string Desc)
        {
            string url = UserEndPoint + "createuserex";

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("CreateUserEx", "http://tempuri.org/");
                if (FirstName != null)
                {
                    writer.WriteElementString("FirstName", FirstName);
                }

                if (LastName != null)
                {
                    writer.WriteElementString("LastName", LastName);
                }

                if (Email != null)
                {
                    writer.WriteElementString("Email", Email);
                }

                if (Password != null)
                {
                    writer.WriteElementString("Password", Password);
                }

                if (IsAdmin == true)
                {
                    writer.WriteElementString("IsAdmin", TRUE);
                }
                else
                {
                    writer.WriteElementString("IsAdmin", FALSE);
                }

                if (CreateHomeDir == true)
                {
                    writer.WriteElementString("CreateHomeDir", TRUE);
                }
                else
                {
                    writer.WriteElementString("CreateHomeDir", FALSE);
                }

                // Appends a single base64 AcctInfo element, or nothing for a null or empty list.
                // Calling it here places it between the flags and Desc.
                AddAcctInfo(AcctInfo, writer);

                if (Desc != null)
                {
                    writer.WriteElementString("Desc", Desc);
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    user.Result result = new user.Result();
                    Object _ret = HttpPost(url, message, result.GetType(), "CreateUserExResult");

                    writer.Close();
                    user.Result _newret = _ret as user.Result;
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    return _newret;
                }
            }
        }

        /// <summary>
        /// Same request as User_CreateUserEx without the Desc element, posted to createuser under a
        /// CreateUser root.
        /// </summary>
        public user.Result User_CreateUser(
            string FirstName,
            string LastName,
            string Email,
            string Password,
            bool IsAdmin,
            bool CreateHomeDir,
            List<user.NamedValue> AcctInfo)
        {
            string url = UserEndPoint + "createuser";

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("CreateUser", "http://tempuri.org/");
                if (FirstName != null)
                {
                    writer.WriteElementString("FirstName", FirstName);
                }

                if (LastName != null)
                {
                    writer.WriteElementString("LastName", LastName);
                }

                if (Email != null)
                {
                    writer.WriteElementString("Email", Email);
                }

                if (Password != null)
                {
                    writer.WriteElementString("Password", Password);
                }

                if (IsAdmin == true)
                {
                    writer.WriteElementString("IsAdmin", TRUE);
                }
                else
                {
                    writer.WriteElementString("IsAdmin", FALSE);
                }

                if (CreateHomeDir == true)
                {
                    writer.WriteElementString("CreateHomeDir", TRUE);
                }
                else
                {
                    writer.WriteElementString("CreateHomeDir", FALSE);
                }

                AddAcctInfo(AcctInfo, writer);

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    user.Result result = new user.Result();
                    Object _ret = HttpPost(url, message, result.GetType(), "CreateUserResult");

                    writer.Close();
                    user.Result _newret = _ret as user.Result;
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    return _newret;
                }
            }
        }

        /// <summary>
        /// Writes the given pairs as account info. The request holds only the AcctInfo element, so
        /// a null or empty list sends an empty SetAccountInfo root. UpgradeToPremium,
        /// UpgradeUserPlan and UpgradeStoragePlan call it after a successful billing change.
        /// </summary>
        public user.Result User_SetAccountInfo(List<user.NamedValue> AcctInfo)
        {
            string url = UserEndPoint + "setacctinfo";

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("SetAccountInfo", "http://tempuri.org/");

                AddAcctInfo(AcctInfo, writer);

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    user.Result result = new user.Result();
                    Object _ret = HttpPost(url, message, result.GetType(), "SetAccountInfoResult");

                    writer.Close();
                    user.Result _newret = _ret as user.Result;
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    return _newret;
                }
            }
        }

        /// <summary>
        /// Registers an administrator account, posting to the registeruser path with a
        /// RegisterAdminUser root. It sends Organization but neither IsAdmin nor CreateHomeDir.
        /// Null text fields are omitted, and AcctInfo follows Organization.
        /// </summary>
        public user.Result User_RegisterAdminUser(
            string FirstName,
            string LastName,
            string Email,
            string Password,
            string Organization,
            List<user.NamedValue> AcctInfo)
        {
            string url = UserEndPoint + "registeruser";

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("RegisterAdminUser", "http://tempuri.org/");
                if (FirstName != null)
                {
                    writer.WriteElementString("FirstName", FirstName);
                }

                if (LastName != null)
                {
                    writer.WriteElementString("LastName", LastName);
                }

                if (Email != null)
                {
                    writer.WriteElementString("Email", Email);
                }

                if (Password != null)
                {
                    writer.WriteElementString("Password", Password);
                }

                if (Organization != null)
                {
                    writer.WriteElementString("Organization", Organization);
                }

                AddAcctInfo(AcctInfo, writer);

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    user.Result result = new user.Result();
                    Object _ret = HttpPost(url, message, result.GetType(), "RegisterAdminUserResult");

                    writer.Close();
                    user.Result _newret = _ret as user.Result;
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    return _newret;
                }
            }
        }

        /// <summary>
        /// Packs the pairs into one element. Each pair becomes two lines, name then value, each
        /// ended by Environment.NewLine, so the pairing rests only on line order. Example: pairs
        /// (A,1) and (B,2) give the four lines A, 1, B, 2 before UTF-8 encoding and base64. A null
        /// Name or Value yields an empty line, which keeps the alternation intact.
        /// </summary>
        private static void AddAcctInfo(List<user.NamedValue> AcctInfo, XmlTextWriter writer)
        {
            if (AcctInfo != null && AcctInfo.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                foreach (user.NamedValue namedValue in AcctInfo)
                {
                    sb.AppendLine(namedValue.Name);
                    sb.AppendLine(namedValue.Value);
                }

                // Base64 text contains only letters, digits, +, / and =, so the packed lines need
                // no XML escaping inside the element.
                byte[] data = UTF8Encoding.UTF8.GetBytes(sb.ToString());
                writer.WriteElementString("AcctInfo", Convert.ToBase64String(data));
            }
        }

        /// <summary>
        /// Posts an empty WebLogout root. The type handed to HttpPost is LoginResult, and because
        /// the failure path returns that object under the Result return type, LoginResult derives
        /// from Result. A reply of either type therefore passes the Result cast.
        /// </summary>
        public user.Result User_UserLogout()
        {
            string url = UserEndPoint + "weblogout";

            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("WebLogout", "http://tempuri.org/");

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    user.LoginResult result = new user.LoginResult();
                    Object _ret = HttpPost(url, message, result.GetType(), "WebLogoutResult");
                    writer.Close();

                    user.Result _newret = _ret as user.Result;
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    return _newret;
                }
            }
        }

        /// <summary>
        /// Removes a named storage entry; Name is omitted when null.
        /// </summary>
        public user.Result User_RemoveStorage(string Name)
        {
            string url = UserEndPoint + "removestorage";

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("RemoveStorage", "http://tempuri.org/");
                if (Name != null)
                {
                    writer.WriteElementString("Name", Name);
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    user.Result result = new user.Result();
                    Object _ret = HttpPost(url, message, result.GetType(), "RemoveStorageResult");

                    writer.Close();
                    user.Result _newret = _ret as user.Result;
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    return _newret;
                }
            }
        }


        /// <summary>
        /// Builds its URL from the current web request instead of an endpoint property. Everything
        /// before the first /portal in the absolute URI is kept and /namespace/n.svc/xmladdstorage
        /// is appended, so X/portal/page becomes X/namespace/n.svc/xmladdstorage. It needs a
        /// current HttpContext. For a URI without /portal, IndexOf returns -1 and Substring throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public user.Result User_AddStorageNameSpace(string Name, string Value)
        {
            string current = System.Web.HttpContext.Current.Request.Url.AbsoluteUri;
            int pos = current.IndexOf("/portal");
            string url = current.Substring(0, pos) +  "/namespace/n.svc/xmladdstorage";

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("XMLAddStorage", "http://tempuri.org/");
                if (Name != null)
                {
                    writer.WriteElementString("Name", Name);
                }

                if (Value != null)
                {
                    writer.WriteElementString("Value", Value);
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    user.Result result = new user.Result();
                    Object _ret = HttpPost(url, message, result.GetType(), "XMLAddStorageResult");

                    writer.Close();
                    user.Result _newret = _ret as user.Result;
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    return _newret;
                }
            }
        }

        /// <summary>
        /// Same Name and Value request as User_AddStorageNameSpace, but posted to addstorage under
        /// UserEndPoint with an AddStorage root.
        /// </summary>
        public user.Result User_AddStorage(string Name, string Value)
        {
            string url = UserEndPoint + "addstorage";

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("AddStorage", "http://tempuri.org/");
                if (Name != null)
                {
                    writer.WriteElementString("Name", Name);
                }

                if (Value != null)
                {
                    writer.WriteElementString("Value", Value);
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    user.Result result = new user.Result();
                    Object _ret = HttpPost(url, message, result.GetType(), "AddStorageResult");

                    writer.Close();
                    user.Result _newret = _ret as user.Result;
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    return _newret;
                }
            }
        }

        /// <summary>
        /// Reports quota and usage as decimal text, for example Quota 1073741824 and Used 52428800.
        /// Both elements are always sent, zero included.
        /// </summary>
        public user.Result User_UpdateQuotaUsed_Namespace(long Quota, long Used)
        {
            string url = UserEndPoint + "updatequotaused";

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("UpdateQuotaUsed", "http://tempuri.org/");
                writer.WriteElementString("Quota", Quota.ToString());

                writer.WriteElementString("Used", Used.ToString());

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    user.Result result = new user.Result();
                    Object _ret = HttpPost(url, message, result.GetType(), "UpdateQuotaUsedResult");

                    writer.Close();
                    user.Result _newret = _ret as user.Result;
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    return _newret;
                }
            }
        }



        /// <summary>
        /// Gets a peer token via GET, with the ticket in t and the email in e, both URL-encoded.
        /// UrlEncode returns null for null input, which the concatenation turns into an empty
        /// parameter value.
        /// </summary>
        public user.LoginResult User_PeerGetToken(string Ticket, string UserEmail)
        {
            string url = UserEndPoint + "peertoken?t=" + HttpUtility.UrlEncode(Ticket) + "&e=" + HttpUtility.UrlEncode(UserEmail);

            user.LoginResult result = new user.LoginResult();
            Object _ret = HttpGet(url, result.GetType(), "PeerGetTokenResult");

            user.LoginResult _newret = _ret as user.LoginResult;

            if (_newret == null)
            {
                result.Success = false;
                result.Reason = _ret as string;
                return result;
            }

            return _newret;
        }

        /// <summary>
        /// Looks up a user by id. UserId is written unconditionally, so a null id becomes an empty
        /// UserId element instead of being omitted, since WriteElementString still writes the
        /// element without text.
        /// </summary>
        public user.LoginResult User_GetUserById(string userid)
        {
            string url = UserEndPoint + "getuserbyid";

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("GetUserById", "http://tempuri.org/");

                writer.WriteElementString("UserId", userid);

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    user.LoginResult result = new user.LoginResult();
                    Object _ret = HttpPost(url, message, result.GetType(), "GetUserByIdResult");

                    writer.Close();
                    user.LoginResult _newret = _ret as user.LoginResult;
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    return _newret;
                }
            }
        }

        /// <summary>
        /// Logs in and then fills the returned user's product, edition and storage flags. On
        /// success it keeps the cookie on the instance and reads account info. A non-admin user's
        /// edition may be replaced by the domain's AccountProdType, and the storage flags are then
        /// set from the edition. MountCloudStorage is finally confirmed against configuration and
        /// group policy.
        /// </summary>
        public user.LoginResult User_UserLogin(string username, string password)
        {
            string url = UserEndPoint + "weblogin";

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("WebLogin", "http://tempuri.org/");
                if (username != null)
                {
                    writer.WriteElementString("username", username);
                }

                if (password != null)
                {
                    writer.WriteElementString("password", password);
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    user.LoginResult result = new user.LoginResult();
                    Object _ret = HttpPost(url, message, result.GetType(), "WebLoginResult");

                    writer.Close();
                    user.LoginResult _newret = _ret as user.LoginResult;
                    // The enrichment runs only for a successful reply. A reply with Success false
                    // skips to the checks below and keeps the server's own values.
                    if (_newret != null && _newret.Success == true)
                    {
                        // The cookie is assigned before User_GetAccountInfo runs, so that lookup
                        // is made with the login token already in place on this instance.
                        this.x_glad_token = _newret.Cookie;
                        // These defaults are applied before any lookup. If account info cannot be
                        // read, the user goes back with product type GCLOUD and every storage flag
                        // false.
                        _newret.User.ProductType = "GCLOUD";
                        _newret.User.HasStorage = false;
                        _newret.User.SnapshotBackup = false;
                        _newret.User.MountCloudStorage = false;

                        // Account info is read with no DomainUser element. If this lookup fails,
                        // the login still counts as successful: its Reason is replaced by the
                        // lookup's Reason, when there is one, and the user keeps the defaults set
                        // above.
                        user.MetaResult edition = User_GetAccountInfo(null);
                        if (edition == null || edition.Success == false)
                        {
                            if (edition != null)
                                _newret.Reason = edition.Reason;

                            return _newret;
                        }

                        // Team stays as the edition when account info has no AccountProdType
                        // entry; the loop and the non-admin lookup can replace it.
                        _newret.User.Edition = "team"; // default

                        // Names are matched case-insensitively and each entry is tested in turn,
                        // so when a name appears more than once the last occurrence wins.
                        foreach (user.NamedValue namedValue in edition.MetaList)
                        {
                            if (string.Compare(namedValue.Name, "ProductType", true) == 0)
                            {
                                _newret.User.ProductType = namedValue.Value;
                                continue;
                            }

                            // HasStorage sets SnapshotBackup to the same value. Any value other
                            // than true, in any case, clears both flags.
                            if (string.Compare(namedValue.Name, "HasStorage", true) == 0)
                            {
                                if (string.Compare(namedValue.Value, TRUE, true) == 0)
                                {
                                    _newret.User.HasStorage = true;
                                    _newret.User.SnapshotBackup = true;
                                }
                                else
                                {
                                    _newret.User.HasStorage = false;
                                    _newret.User.SnapshotBackup = false;
                                }
                                continue;
                            }

                            // AutoUpgrade true only clears EnforceQuotaOnClient; any other value
                            // leaves whatever the login reply carried.
                            if (string.Compare(namedValue.Name, "AutoUpgrade", true) == 0)
                            {
                                if (string.Compare(namedValue.Value, TRUE, true) == 0)
                                {
                                    _newret.User.EnforceQuotaOnClient = false;
                                }
                                continue;
                            }

                            // AccountProdType replaces the team default with whatever text it
                            // holds, even an empty string.
                            if (string.Compare(namedValue.Name, "AccountProdType", true) == 0)
                            {
                                _newret.User.Edition = namedValue.Value;
                            }
                        }

                        // Non-admin users take their edition from the domain's acct_info
                        // AccountProdType instead. A system token for user_registeradmin is
                        // assigned first and stays on the instance. A null or empty answer keeps
                        // the edition from account info.
                        if (_newret.User.IsAdmin == false)
                        {
                            string sysToken = user.AccessTicket.GetSystemToken("user_registeradmin");
                            this.x_glad_sys_token = sysToken;
                            string edition2 = User_GetAcctInfoMeta(_newret.User.DomainId.ToString(), "AccountProdType");
                            if (!string.IsNullOrEmpty(edition2))
                                _newret.User.Edition = edition2;
                        }

                        // Every branch sets HasStorage and SnapshotBackup, so these values replace
                        // what the loop chose. Empty edition: storage and snapshots on, mounting
                        // off. prem or team, in any case: all three on. Any other edition, such as
                        // prof: storage and snapshots off, mounting on.
                        if (string.IsNullOrEmpty(_newret.User.Edition))
                        {
                            _newret.User.MountCloudStorage = false;
                            _newret.User.HasStorage = true;
                            _newret.User.SnapshotBackup = true;
                        }
                        else if(string.Compare(_newret.User.Edition, "prem", true) == 0)
                        {
                            _newret.User.MountCloudStorage = true;
                            _newret.User.HasStorage = true;
                            _newret.User.SnapshotBackup = true;
                        }
                        else if (string.Compare(_newret.User.Edition, "team", true) == 0)
                        {
                            _newret.User.MountCloudStorage = true;
                            _newret.User.HasStorage = true;
                            _newret.User.SnapshotBackup = true;
                        }
                        else
                        {
                            _newret.User.HasStorage = false;
                            _newret.User.SnapshotBackup = false;
                            _newret.User.MountCloudStorage = true;
                        }
                    }

                    // Reached when the reply was not a LoginResult at all, so the enrichment above
                    // never ran and the fallback object is returned.
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    // MountCloudStorage is checked last and can only be narrowed. It stays true
                    // only when the Brand_NoAttachStorage setting is not True and the domain's
                    // group_policy entry AllowAttach@4 reads true. This also applies to an
                    // unsuccessful reply whose user has the flag set.
                    if (_newret != null && _newret.User != null && _newret.User.MountCloudStorage == true)
                    {
                        // The system token is assigned again before the group-policy lookup, which
                        // also covers admin users, who skipped the earlier assignment.
                        string sysToken = user.AccessTicket.GetSystemToken("user_registeradmin");
                        this.x_glad_sys_token = sysToken;
                        // Any casing of True in the Brand_NoAttachStorage application setting
                        // turns mounting off without a lookup; a missing or other value falls
                        // through to group policy.
                        string allowAttach = System.Configuration.ConfigurationManager.AppSettings["Brand_NoAttachStorage"];
                        if (string.IsNullOrEmpty(allowAttach) == false && string.Compare(allowAttach, "True", true) == 0)
                        {
                            _newret.User.MountCloudStorage = false;
                        }
                        else
                        {
                            // A failed lookup or an empty list turns mounting off, so the policy
                            // entry has to exist and read true for mounting to stay on.
                            user.MetaResult value2 = User_GetMeta(_newret.User.DomainId.ToString(), "AllowAttach@4", "group_policy");
                            if (value2 == null || value2.Success == false || value2.MetaList.Count == 0)
                            {
                                _newret.User.MountCloudStorage = false;
                            }
                            else
                            {
                                if (string.Compare(value2.MetaList[0].Value, TRUE, true) == 0)
                                    _newret.User.MountCloudStorage = true;
                                else
                                    _newret.User.MountCloudStorage = false;
                            }
                        }                       
                    }

                    // Example: a non-admin with account-info AccountProdType prof whose domain
                    // lookup returns nothing keeps Edition prof, so HasStorage and SnapshotBackup
                    // become false and mounting true. With Brand_NoAttachStorage unset and
                    // AllowAttach@4 reading TRUE, mounting stays true in the returned user.
                    return _newret;
                }
            }
        }

        /// <summary>
        /// Lists ACL entries of a peer share by its path. PathLocation is always written, so null
        /// becomes an empty element.
        /// </summary>
        public user.PeerACLResult User_PeerEnumShareACL(string PathLocation)
        {
            user.PeerACLResult result = new user.PeerACLResult();

            string url = UserEndPoint + "peerenumshareacl";

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("PeerEnumShareACL", "http://tempuri.org/");

                writer.WriteElementString("PathLocation", PathLocation);

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    // The result object created at the top supplies the expected type to HttpPost
                    // and also serves as the failure value.
                    Object _ret = HttpPost(url, message, result.GetType(), "PeerEnumShareACLResult");

                    writer.Close();
                    user.PeerACLResult _newret = _ret as user.PeerACLResult;
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    return _newret;
                }
            }
        }

        /// <summary>
        /// Lists shares received by a peer; UserEmail is omitted when null.
        /// </summary>
        public user.PeerReceivedResult User_PeerEnumShareReceived(string UserEmail)
        {
            user.PeerReceivedResult result = new user.PeerReceivedResult();

            string url = UserEndPoint + "peerenumsharereceived";

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("PeerEnumShareReceived", "http://tempuri.org/");
                if (UserEmail != null)
                {
                    writer.WriteElementString("UserEmail", UserEmail);
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    Object _ret = HttpPost(url, message, result.GetType(), "PeerEnumShareReceivedResult");

                    writer.Close();
                    user.PeerReceivedResult _newret = _ret as user.PeerReceivedResult;
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    return _newret;
                }
            }
        }

        /// <summary>
        /// Enumerates share ACLs for a GUID written in hyphenated text form. ByShare and ByUser are
        /// always sent as lowercase true or false.
        /// </summary>
        public user.ACLResult User_EnumShareACL(Guid Uid,
            bool ByShare,
            bool ByUser)
        {
            user.ACLResult result = new user.ACLResult();

            string url = UserEndPoint + "enumshareacl";

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("EnumShareACL", "http://tempuri.org/");

                writer.WriteElementString("Uid", Uid.ToString());

                if (ByShare == true)
                {
                    writer.WriteElementString("ByShare", TRUE);
                }
                else
                {
                    writer.WriteElementString("ByShare", FALSE);
                }

                if (ByUser == true)
                {
                    writer.WriteElementString("ByUser", TRUE);
                }
                else
                {
                    writer.WriteElementString("ByUser", FALSE);
                }
                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    Object _ret = HttpPost(url, message, result.GetType(), "EnumShareACLResult");

                    writer.Close();

                    user.ACLResult _newret = _ret as user.ACLResult;
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    return _newret;
                }
            }
        }

        /// <summary>
        /// Removes a peer's ACL entry from a share. ShareUid and UserEmail are always written, the
        /// GUID in hyphenated text form and a null email as an empty element.
        /// </summary>
        public user.Result User_PeerRemoveShareACL(Guid ShareUid,
            string UserEmail)
        {
            user.Result result = new user.Result();

            string url = UserEndPoint + "peerremoveshareacl";

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("PeerRemoveShareACL", "http://tempuri.org/");

                writer.WriteElementString("ShareUid", ShareUid.ToString());

                writer.WriteElementString("UserEmail", UserEmail);

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    Object _ret = HttpPost(url, message, result.GetType(), "PeerRemoveShareACLResult");

                    writer.Close();
                    user.Result _newret = _ret as user.Result;
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    return _newret;
                }
            }
        }

        /// <summary>
        /// Removes the ACL that links a user GUID to a share GUID; both are always written as
        /// hyphenated text.
        /// </summary>
        public user.Result User_RemoveShareACL(Guid UserGuid,
            Guid ShareGuid)
        {
            user.Result result = new user.Result();

            string url = UserEndPoint + "removeshareacl";

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("RemoveShareACL", "http://tempuri.org/");

                writer.WriteElementString("UserGuid", UserGuid.ToString());

                writer.WriteElementString("ShareGuid", ShareGuid.ToString());

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    Object _ret = HttpPost(url, message, result.GetType(), "RemoveShareACLResult");

                    writer.Close();
                    user.Result _newret = _ret as user.Result;
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    return _newret;
                }
            }
        }

        /// <summary>
        /// Removes a share by GUID, sent in hyphenated text form.
        /// </summary>
        public user.Result User_RemoveShare(Guid ShareGuid)
        {
            user.Result result = new user.Result();

            string url = UserEndPoint + "removeshare";

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("RemoveShare", "http://tempuri.org/");

                writer.WriteElementString("ShareGuid", ShareGuid.ToString());

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    Object _ret = HttpPost(url, message, result.GetType(), "RemoveShareResult");

                    writer.Close();
                    user.Result _newret = _ret as user.Result;
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    return _newret;
                }
            }
        }

        /// <summary>
        /// Publishes a peer share and returns a GuidResult. Name and PathLocation are always
        /// written, and Memo and Password only when non-null. Flags go as lowercase text and
        /// Minutes as decimal text, default 120.
        /// </summary>
        public user.GuidResult User_PeerAddShare(string Name,
            string PathLocation,
            bool IsDir,
            string Memo,
            string Password,
            bool WillExpire,
            long Minutes = 120,
            long FileSize = 0)
        {
            user.GuidResult result = new user.GuidResult();

            string url = UserEndPoint + "peeraddshare";

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("PeerAddShare", "http://tempuri.org/");

                writer.WriteElementString("Name", Name);

                writer.WriteElementString("PathLocation", PathLocation);

                // bool.ToString() gives True or False, so ToLower produces the same true/false
                // text as the TRUE and FALSE constants.
                writer.WriteElementString("IsDir", IsDir.ToString().ToLower());
                if (Memo != null)
                {
                    writer.WriteElementString("Memo", Memo);
                }

                if (Password != null)
                {
                    writer.WriteElementString("Password", Password);
                }

                writer.WriteElementString("WillExpire", WillExpire.ToString().ToLower());

                // Minutes is written even when WillExpire is false.
                writer.WriteElementString("Minutes", Minutes.ToString());

                // Directories always report size zero: IsDir true with FileSize 5000 still sends
                // FileSize 0. Files send the caller's value, default 0.
                if (IsDir == true)
                {
                    FileSize = 0;
                }

                writer.WriteElementString("FileSize", FileSize.ToString());

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    Object _ret = HttpPost(url, message, result.GetType(), "PeerAddShareResult");

                    writer.Close();
                    user.GuidResult _newret = _ret as user.GuidResult;
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    return _newret;
                }
            }
        }

        /// <summary>
        /// Removes a peer share by path; PathLocation is always written, a null as an empty
        /// element.
        /// </summary>
        public user.Result User_PeerRemoveShare(string PathLocation)
        {
            user.Result result = new user.Result();

            string url = UserEndPoint + "peerremoveshare";

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("PeerRemoveShare", "http://tempuri.org/");

                writer.WriteElementString("PathLocation", PathLocation);

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    Object _ret = HttpPost(url, message, result.GetType(), "PeerRemoveShareResult");

                    writer.Close();
                    user.Result _newret = _ret as user.Result;
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    return _newret;
                }
            }
        }


        /// <summary>
        /// Publishes a directory share. Name and DirLocation are always written, WillExpire as true
        /// or false, and Minutes as decimal text, with a default of 60 here against 120 in
        /// User_PeerAddShare.
        /// </summary>
        public user.Result User_AddShare(string Name,
            string DirLocation,
            bool WillExpire,
            long Minutes = 60)
        {
            user.Result result = new user.Result();

            string url = UserEndPoint + "addshare";

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("AddShare", "http://tempuri.org/");

                writer.WriteElementString("Name", Name);

                writer.WriteElementString("DirLocation", DirLocation);

                if (WillExpire == true)
                {
                    writer.WriteElementString("WillExpire", TRUE);
                }
                else
                {
                    writer.WriteElementString("WillExpire", FALSE);
                }

                writer.WriteElementString("Minutes", Minutes.ToString());

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    Object _ret = HttpPost(url, message, result.GetType(), "AddShareResult");

                    writer.Close();
                    user.Result _newret = _ret as user.Result;
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    return _newret;
                }
            }
        }

        /// <summary>
        /// Grants a peer access to a share. The read, write and delete flags are lowercased bool
        /// text and Password is optional. ExpireMinutes, default 120, becomes decimal text through
        /// concatenation with an empty string.
        /// </summary>
        public user.Result User_PeerAddShareACL(string UserEmail,
            Guid ShareGuid,
            bool CanRead,
            bool CanWrite,
            bool CanDelete,
            string Password,
            long ExpireMinutes = 120)
        {
            user.Result result = new user.Result();

            string url = UserEndPoint + "peeraddshareacl";

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("PeerAddShareACL", "http://tempuri.org/");

                writer.WriteElementString("UserEmail", UserEmail);

                writer.WriteElementString("ShareGuid", ShareGuid.ToString());

                writer.WriteElementString("CanRead", CanRead.ToString().ToLower());

                writer.WriteElementString("CanWrite", CanWrite.ToString().ToLower());

                writer.WriteElementString("CanDelete", CanDelete.ToString().ToLower());
                if (Password != null)
                {
                    writer.WriteElementString("Password", Password);
                }

                writer.WriteElementString("ExpireMinutes", ExpireMinutes + "");

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    Object _ret = HttpPost(url, message, result.GetType(), "PeerAddShareACLResult");

                    writer.Close();
                    user.Result _newret = _ret as user.Result;
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    return _newret;
                }
            }
        }
        /// <summary>
        /// Adds an ACL entry for a user GUID on a share GUID. AllowDeny, CanRead and CanWrite are
        /// always sent as true or false.
        /// </summary>
        public user.Result User_AddShareACL(Guid UserGuid,
            Guid ShareGuid,
            bool AllowDeny,
            bool CanRead,
            bool CanWrite)
        {
            user.Result result = new user.Result();

            string url = UserEndPoint + "addshareacl";

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("AddShareACL", "http://tempuri.org/");

                writer.WriteElementString("UserGuid", UserGuid.ToString());

                writer.WriteElementString("ShareGuid", ShareGuid.ToString());

                if (AllowDeny == true)
                {
                    writer.WriteElementString("AllowDeny", TRUE);
                }
                else
                {
                    writer.WriteElementString("AllowDeny", FALSE);
                }

                if (CanRead == true)
                {
                    writer.WriteElementString("CanRead", TRUE);
                }
                else
                {
                    writer.WriteElementString("CanRead", FALSE);
                }

                if (CanWrite == true)
                {
                    writer.WriteElementString("CanWrite", TRUE);
                }
                else
                {
                    writer.WriteElementString("CanWrite", FALSE);
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    Object _ret = HttpPost(url, message, result.GetType(), "AddShareACLResult");

                    writer.Close();
                    user.Result _newret = _ret as user.Result;
                    if (_newret == null)
                    {
                        result.Success = false; 
                        result.Reason = _ret as string;
                        return result;
                    }

                    return _newret;
                }
            }
        }
        /// <summary>
        /// Lists published peer shares with a GET to enumpeershare. The reply element name,
        /// PeerEnumPublishedShareResult, differs from the path.
        /// </summary>
        public user.PeerShareResult User_PeerEnumPublishedShare()
        {
            user.PeerShareResult result = new user.PeerShareResult();

            string url = UserEndPoint + "enumpeershare";

            Object _ret = HttpGet(url, result.GetType(), "PeerEnumPublishedShareResult");

            user.PeerShareResult _newret = _ret as user.PeerShareResult;

            if (_newret == null)
            {
                result.Success = false;
                result.Reason = _ret as string;
                return result;
            }

            return _ret as user.PeerShareResult;
        }

        /// <summary>
        /// Same as User_PeerEnumPublishedShare for ordinary shares, via enumshare.
        /// </summary>
        public user.ShareResult User_EnumPublishedShare()
        {
            user.ShareResult result = new user.ShareResult();

            string url = UserEndPoint + "enumshare";

            Object _ret = HttpGet(url, result.GetType(), "EnumPublishedShareResult");

            user.ShareResult _newret = _ret as user.ShareResult;

            if (_newret == null)
            {
                result.Success = false;
                result.Reason = _ret as string;
                return result;
            }

            return _ret as user.ShareResult;
        }

        /// <summary>
        /// Sets a storage quota. DomainUser is omitted when null or empty, and Quota is always sent
        /// as decimal text, so zero and negative values go through unchanged.
        /// </summary>
        public user.Result User_SetStorageQuota(
            string DomainUser,
            long Quota)
        {
            user.Result result = new user.Result();

            string url = UserEndPoint + "setquota";

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("SetStorageQuota", "http://tempuri.org/");
                if (string.IsNullOrEmpty(DomainUser) == false)
                {
                    writer.WriteElementString("DomainUser", DomainUser);
                }

                writer.WriteElementString("Quota", Quota + "");

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    Object _ret = HttpPost(url, message, result.GetType(), "SetStorageQuotaResult");

                    writer.Close();
                    user.Result _newret = _ret as user.Result;
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    return _newret;
                }
            }
        }

        /// <summary>
        /// Resets a password. Username and NewPassword are always written, with nulls as empty
        /// elements.
        /// </summary>
        public user.Result User_UserResetPassword(
            string Username,
            string NewPassword)
        {
            user.Result result = new user.Result();

            string url = UserEndPoint + "resetpassword";

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("UserResetPassword", "http://tempuri.org/");

                writer.WriteElementString("Username", Username);

                writer.WriteElementString("NewPassword", NewPassword);

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    Object _ret = HttpPost(url, message, result.GetType(), "UserResetPasswordResult");

                    writer.Close();
                    user.Result _newret = _ret as user.Result;
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    return _newret;
                }
            }
        }
        /// <summary>
        /// Requests a change-password token for Username and types the reply as user.Result.
        /// </summary>
        public user.Result UserGetChangePasswordToken(string Username)
        {
            user.Result result = new user.Result();

            string url = UserEndPoint + "getchangepasswordtoken";

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("UserGetChangePasswordToken", "http://tempuri.org/");

                writer.WriteElementString("Username", Username);

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    Object _ret = HttpPost(url, message, result.GetType(), "UserGetChangePasswordTokenResult");

                    writer.Close();
                    user.Result _newret = _ret as user.Result;
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    return _newret;
                }
            }
        }

        /// <summary>
        /// Changes the password from OldPassword to NewPassword; both are always written.
        /// </summary>
        public user.Result UserChangePassword(
            string OldPassword,
            string NewPassword)
        {
            user.Result result = new user.Result();

            string url = UserEndPoint + "changepassword";

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("UserChangePassword", "http://tempuri.org/");

                writer.WriteElementString("OldPassword", OldPassword);

                writer.WriteElementString("NewPassword", NewPassword);

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    Object _ret = HttpPost(url, message, result.GetType(), "UserChangePasswordResult");

                    writer.Close();
                    user.Result _newret = _ret as user.Result;
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    return _newret;
                }
            }
        }

        /// <summary>
        /// Changes a user's email; the id goes as hyphenated GUID text and Email is always written.
        /// </summary>
        public user.Result UserChangeEmail(
            Guid UserId,
            string Email)
        {
            user.Result result = new user.Result();

            string url = UserEndPoint + "changeemail";

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("UserChangeEmail", "http://tempuri.org/");

                writer.WriteElementString("UserId", UserId.ToString());

                writer.WriteElementString("Email", Email);

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    Object _ret = HttpPost(url, message, result.GetType(), "UserChangeEmailResult");

                    writer.Close();
                    user.Result _newret = _ret as user.Result;
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    return _newret;
                }
            }
        }

        /// <summary>
        /// Changes a user's first and last name. Here UserId is a string written as given, unlike
        /// UserChangeEmail, which takes a Guid.
        /// </summary>
        public user.Result UserChangeName(
            string UserId,
            string FirstName,
            string LastName)
        {
            user.Result result = new user.Result();

            string url = UserEndPoint + "changename";

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("UserChangeName", "http://tempuri.org/");

                writer.WriteElementString("UserId", UserId);

                writer.WriteElementString("FirstName", FirstName);

                writer.WriteElementString("LastName", LastName);

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    Object _ret = HttpPost(url, message, result.GetType(), "UserChangeNameResult");

                    writer.Close();
                    user.Result _newret = _ret as user.Result;
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    return _newret;
                }
            }
        }

        /// <summary>
        /// Queries one user's details by GUID and returns the QueryUserResult from the reply.
        /// </summary>
        public user.QueryUserResult User_QueryUserInformation(Guid UserGuid)
        {
            user.QueryUserResult result = new user.QueryUserResult();

            string url = UserEndPoint + "queryuser";

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("QueryUserInformation", "http://tempuri.org/");

                writer.WriteElementString("UserGuid", UserGuid.ToString());

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    Object _ret = HttpPost(url, message, result.GetType(), "QueryUserInformationResult");

                    writer.Close();
                    user.QueryUserResult _newret = _ret as user.QueryUserResult;
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    return _newret;
                }
            }
        }

        /// <summary>
        /// Reads a quota. DomainUser is omitted when null or empty, matching User_SetStorageQuota.
        /// </summary>
        public user.QuotaResult User_GetStorageQuota(string DomainUser)
        {
            user.QuotaResult result = new user.QuotaResult();

            string url = UserEndPoint + "getquota";

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("GetStorageQuota", "http://tempuri.org/");
                if (string.IsNullOrEmpty(DomainUser) == false)
                {
                    writer.WriteElementString("DomainUser", DomainUser);
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    Object _ret = HttpPost(url, message, result.GetType(), "GetStorageQuotaResult");

                    writer.Close();
                    user.QuotaResult _newret = _ret as user.QuotaResult;
                    if (_newret == null)
                    {
                        result.Success = false; 
                        result.Reason = _ret as string;
                        return result;
                    }

                    return _newret;
                }
            }
        }

        /// <summary>
        /// Reports a directory change without waiting for or reading a reply. HttpAsyncPost is
        /// handed the message and the method returns at once, so callers get no success indication.
        /// </summary>
        public void User_ReportDirChange(string path)
        {
            user.Result result = new user.Result();

            string url = UserEndPoint + "reportdirchange";

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("ReportDirChange", "http://tempuri.org/");

                writer.WriteElementString("path", path);

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    this.HttpAsyncPost(url, message);

                    writer.Close();
                    return;
                }
            }
        }

        /// <summary>
        /// Reports an add or delete at path with the old and new sizes, and returns the QuotaResult
        /// from the reply. AddOrDelete goes as true or false and the sizes as decimal text, such as
        /// OldSize 0 and NewSize 4096.
        /// </summary>
        public user.QuotaResult User_ReportChange(bool AddOrDelete,
            string path,
            long OldSize,
            long NewSize)
        {
            user.QuotaResult result = new user.QuotaResult();

            string url = UserEndPoint + "reportchange";

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("ReportChange", "http://tempuri.org/");
                if (AddOrDelete == true)
                {
                    writer.WriteElementString("AddOrDelete", TRUE);
                }
                else
                {
                    writer.WriteElementString("AddOrDelete", FALSE);
                }

                writer.WriteElementString("path", path);

                writer.WriteElementString("OldSize", OldSize + "");

                writer.WriteElementString("NewSize", NewSize + "");

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    Object _ret = HttpPost(url, message, result.GetType(), "ReportChangeResult");

                    writer.Close();
                    user.QuotaResult _newret = _ret as user.QuotaResult;
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    return _newret;
                }
            }
        }

        /// <summary>
        /// Changes an existing Payflow recurring profile. Credentials come from the User, Password,
        /// Partner and Vendor application settings. The profile is modified with a new start date,
        /// pay period and recurring amount, and a positive OptionAmt adds a one-off optional
        /// amount. Returns true only when a response arrives with a recurring part and a
        /// transaction result of 0.
        /// </summary>
        public bool UpdateBillingPlan(
            decimal OptionAmt,
            double RecurringAmt,
            string ProfileName,
            string PaypalProfileId,
            string NextPayment,
            string RecurringPeriod)
        {
            string User = System.Configuration.ConfigurationManager.AppSettings["User"];
            string Password = System.Configuration.ConfigurationManager.AppSettings["Password"];
            string Partner = System.Configuration.ConfigurationManager.AppSettings["Partner"];
            string Vendor = System.Configuration.ConfigurationManager.AppSettings["Vendor"];

            // The UserInfo constructor takes user, vendor, partner and password in that order,
            // which differs from the order the settings are read above.
            PayPal.Payments.DataObjects.UserInfo UserInfo1 = new PayPal.Payments.DataObjects.UserInfo(User, Vendor, Partner, Password);

            PayPal.Payments.DataObjects.PayflowConnectionData Connection1 = new PayPal.Payments.DataObjects.PayflowConnectionData();

            PayPal.Payments.DataObjects.RecurringInfo RecInfo = new PayPal.Payments.DataObjects.RecurringInfo();
            RecInfo.ProfileName = ProfileName;
            RecInfo.OrigProfileId = PaypalProfileId;
	        RecInfo.Start = NextPayment; 
	        RecInfo.PayPeriod = RecurringPeriod; 
	        RecInfo.Term = 99;

            PayPal.Payments.DataObjects.Invoice Inv = new PayPal.Payments.DataObjects.Invoice();
            // The recurring amount is rounded to cents, as callers pass values such as 2 × 4.99 ×
            // 12 × 0.9 + amount unrounded.
            PayPal.Payments.DataObjects.Currency Amt = new PayPal.Payments.DataObjects.Currency(decimal.Round((decimal)RecurringAmt, 2), "USD");
            Inv.Amt = Amt;     

            // The optional charge is added only for a positive amount; zero, as passed by
            // UpgradeToPremium and UpgradeStoragePlan, leaves the profile without one.
            // decimal.Round uses banker's rounding, so 107.784 becomes 107.78 and 2.125 becomes
            // 2.12.
            if (OptionAmt > 0)
            {
                OptionAmt = decimal.Round(OptionAmt, 2);
                RecInfo.OptionalTrx = "S";
                PayPal.Payments.DataObjects.Currency Amt01 = new PayPal.Payments.DataObjects.Currency(OptionAmt, "USD");
                RecInfo.OptionalTrxAmt = Amt01;
            }
            PayPal.Payments.Transactions.RecurringModifyTransaction Trans =
		    new PayPal.Payments.Transactions.RecurringModifyTransaction(UserInfo1,
		    Connection1,
		    RecInfo,
		    Inv,
		    null,
		    PayPal.Payments.Common.Utility.PayflowUtility.RequestId);

            // SubmitTransaction sends the modification. A null response counts as failure and
            // falls to the final return false.
            PayPal.Payments.DataObjects.Response Response = Trans.SubmitTransaction();
            if (Response != null)
            {
               PayPal.Payments.DataObjects.TransactionResponse TransResponse = Response.TransactionResponse;
                PayPal.Payments.DataObjects.RecurringResponse RecurringResponse = Response.RecurringResponse;
                // Both conditions are needed: a recurring section in the response and a
                // transaction result of 0.
                if (RecurringResponse != null && TransResponse.Result == 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the current state of a recurring profile. Returns null unless the response, its
        /// transaction part and its recurring part are all present and the result code is 0.
        /// Otherwise it copies next payment, amount, status, pay period and profile name into a new
        /// UserBillingInfo, which the upgrade methods read for AMT, PAYPERIOD, NEXTPAYMENT and
        /// PROFILENAME.
        /// </summary>
        public static UserBillingInfo QueryRecurringInfo(string ProfileId)
        {
            string User = System.Configuration.ConfigurationManager.AppSettings["User"];
            string Password = System.Configuration.ConfigurationManager.AppSettings["Password"];
            string Partner = System.Configuration.ConfigurationManager.AppSettings["Partner"];
            string Vendor = System.Configuration.ConfigurationManager.AppSettings["Vendor"];

            PayPal.Payments.DataObjects.UserInfo UserInfo1 = new PayPal.Payments.DataObjects.UserInfo(User, Vendor, Partner, Password);


            // Uses parameterless connection data, unlike ProductQueryRecurringInfo, which names
            // its host explicitly.
            PayPal.Payments.DataObjects.PayflowConnectionData Connection1 = new PayPal.Payments.DataObjects.PayflowConnectionData();

            PayPal.Payments.DataObjects.RecurringInfo RecInfo = new PayPal.Payments.DataObjects.RecurringInfo();
            RecInfo.OrigProfileId = ProfileId;
            RecInfo.PaymentHistory = "N"; 

            PayPal.Payments.Transactions.RecurringInquiryTransaction Trans =
		    new PayPal.Payments.Transactions.RecurringInquiryTransaction(
		    UserInfo1, 
		    Connection1, 
		    RecInfo, 
		    PayPal.Payments.Common.Utility.PayflowUtility.RequestId);

            PayPal.Payments.DataObjects.Response Response = Trans.SubmitTransaction();
            if(Response != null)
            {
                PayPal.Payments.DataObjects.TransactionResponse TransResponse = Response.TransactionResponse;
                    if(TransResponse != null)
                    {
                        PayPal.Payments.DataObjects.RecurringResponse RecResp = Response.RecurringResponse;
                        if(RecResp != null)
                        {
                            if(TransResponse.Result == 0)
	                            {
                                    UserBillingInfo billing = new UserBillingInfo();
                                    // Values are copied as text. The upgrade methods later parse
                                    // AMT as a double and compare PAYPERIOD with YEAR
                                    // case-insensitively.
                                    billing.NEXTPAYMENT = RecResp.NextPayment;
                                    billing.AMT = RecResp.Amt;
                                    billing.STATUS = RecResp.Status;
                                    billing.PAYPERIOD = RecResp.PayPeriod;
                                    billing.PROFILENAME = RecResp.ProfileName;
                                    return billing;
                                }
                        }
                    }
            }

            return null;
        }

        /// <summary>
        /// Same inquiry and same null rules as QueryRecurringInfo, written as early returns, with
        /// the connection host given explicitly.
        /// </summary>
        public static UserBillingInfo ProductQueryRecurringInfo(string ProfileId)
        {
            string User = System.Configuration.ConfigurationManager.AppSettings["User"];
            string Password = System.Configuration.ConfigurationManager.AppSettings["Password"];
            string Partner = System.Configuration.ConfigurationManager.AppSettings["Partner"];
            string Vendor = System.Configuration.ConfigurationManager.AppSettings["Vendor"];

            PayPal.Payments.DataObjects.UserInfo UserInfo1 = new PayPal.Payments.DataObjects.UserInfo(User, Vendor, Partner, Password);

            PayPal.Payments.DataObjects.PayflowConnectionData Connection1 = new PayPal.Payments.DataObjects.PayflowConnectionData("payflowpro.paypal.com");

            PayPal.Payments.DataObjects.RecurringInfo RecInfo = new PayPal.Payments.DataObjects.RecurringInfo();
            RecInfo.OrigProfileId = ProfileId;
            RecInfo.PaymentHistory = "N";

            PayPal.Payments.Transactions.RecurringInquiryTransaction Trans =
                new PayPal.Payments.Transactions.RecurringInquiryTransaction(
                UserInfo1,
                Connection1,
                RecInfo,
                PayPal.Payments.Common.Utility.PayflowUtility.RequestId);

            PayPal.Payments.DataObjects.Response Response = Trans.SubmitTransaction();
            if (Response == null)
                return null;

            PayPal.Payments.DataObjects.TransactionResponse TransResponse = Response.TransactionResponse;
            if (TransResponse == null)
                return null;

            PayPal.Payments.DataObjects.RecurringResponse RecResp = Response.RecurringResponse;
            // A missing recurring part or a nonzero result code both give null.
            if (RecResp == null || TransResponse.Result != 0)
                return null;

            UserBillingInfo billing = new UserBillingInfo();
            billing.NEXTPAYMENT = RecResp.NextPayment;
            billing.AMT = RecResp.Amt;
            billing.STATUS = RecResp.Status;
            billing.PAYPERIOD = RecResp.PayPeriod;
            billing.PROFILENAME = RecResp.ProfileName;
            return billing;
        }

        /// <summary>
        /// Moves the account to the premium edition on a yearly cycle. It needs UserPlan and
        /// PaypalProfileId in account info and a readable billing profile. The new yearly amount
        /// comes from GetPaymentInfo for the premium edition at the current user count; no optional
        /// charge is made, and the next payment moves one year ahead. Any exception, such as a
        /// non-numeric UserPlan, returns false.
        /// </summary>
        public bool UpgradeToPremium()
        {
            int UserPlan = -1;
            // Empty strings and -1 mark entries not yet seen in account info.
            string ProfileId = ""; 
            string EditionType = "";
            string SubType = "";
            bool Gcd_AcademicPrice = false;
            try
            {
                user.MetaResult result = User_GetAccountInfo(null);
                if (result == null || result.Success == false)
                    return false;

                foreach (user.NamedValue namedValue in result.MetaList)
                {
                    if (string.Compare(namedValue.Name, "UserPlan", true) == 0)
                    {
                        // int.Parse throws on a non-numeric value, and the catch below turns that
                        // into false.
                        UserPlan = int.Parse(namedValue.Value);
                        continue;
                    }

                    if (string.Compare(namedValue.Name, "PaypalProfileId", true) == 0)
                    {
                        ProfileId = namedValue.Value;
                        continue;
                    }

                    if (string.Compare(namedValue.Name, "AccountProdType", true) == 0)
                    {
                        EditionType = namedValue.Value;
                        continue;
                    }

                    if (string.Compare(namedValue.Name, "AccountProdSubType", true) == 0)
                    {
                        SubType = namedValue.Value;
                        continue;
                    }

                    if (string.Compare(namedValue.Name, "Gcd_AcademicPrice", true) == 0)
                    {
                        if (string.Compare(namedValue.Value, TRUE, true) == 0)
                            Gcd_AcademicPrice = true;
                    }
                }

                // UserPlan still at -1 means the entry was missing; either gap ends the upgrade
                // before any billing call.
                if (UserPlan == -1 || string.IsNullOrEmpty(ProfileId))
                    return false;

                user.UserBillingInfo billingInfo = QueryRecurringInfo(ProfileId);
                if (billingInfo == null)
                    return false;

                user.PaymentInfo G1 = user.Common.GetPaymentInfo(ProductEdition.Prem, Gcd_AcademicPrice, UserPlan, false, true, false, 0);
                // Zero upfront means UpdateBillingPlan adds no optional charge, so only the
                // recurring amount, start date and period change.
                double newUpFrontAmt = 0;
                double newAmt = G1.RecurringAmount;

                //Change the next payment date to one year later
                DateTime UP = DateTime.Now;
                UP = UP.AddYears(1);

                string UpdatedNexPaym;
                // Builds the start date as MMDDYYYY with zero-padded month and day: month 3 and
                // day 7 give 0307 followed by the four-digit year.
                if (UP.Month < 10)
                    UpdatedNexPaym = "0";
                else
                    UpdatedNexPaym = "";
                UpdatedNexPaym += UP.Month;
                if (UP.Day < 10)
                    UpdatedNexPaym += "0";
                UpdatedNexPaym += UP.Day;
                UpdatedNexPaym += UP.Year;

              
                // Account info is written only once billing accepts the change; a rejected change
                // falls to the final return false.
                if (this.UpdateBillingPlan((decimal)newUpFrontAmt,
                    newAmt,
                    billingInfo.PROFILENAME,
                    ProfileId,
                    UpdatedNexPaym,
                "YEAR"))
                {
                    List<user.NamedValue> metas = new List<user.NamedValue>();
                    user.NamedValue meta = new user.NamedValue();
                    meta.Name = "UserPlan";
                    meta.Value = UserPlan.ToString();
                    metas.Add(meta);

                    meta = new user.NamedValue();
                    meta.Name = "RecurringAmount";
                    meta.Value = newAmt.ToString();
                    metas.Add(meta);

                    meta = new user.NamedValue();
                    meta.Name = "AccountProdType";
                    // ToString("f") gives the enum member's name, so the stored text is the name
                    // of ProductEdition.Prem; the subtype is stored the same way from
                    // ProductEdition.Prof.
                    meta.Value = ProductEdition.Prem.ToString("f");
                    metas.Add(meta);

                    meta = new user.NamedValue();
                    meta.Name = "AccountProdSubType";
                    meta.Value = ProductEdition.Prof.ToString("f");
                    metas.Add(meta);

                    meta = new user.NamedValue();
                    meta.Name = "StoragePlan";
                    // Storage plan is ten per user, so UserPlan 5 stores 50. RecurringPeriod is
                    // fixed to YEAR to match the billing change.
                    meta.Value = (UserPlan * 10).ToString();
                    metas.Add(meta);

                    meta = new user.NamedValue();
                    meta.Name = "RecurringPeriod";
                    meta.Value = "YEAR";
                    metas.Add(meta);
                   
                    this.User_SetAccountInfo(metas);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Adds UserCount users to the plan and returns the new user count, or -1 on any failure or
        /// exception. The upfront and recurring amounts depend on the edition in AccountProdType.
        /// Billing keeps its next payment date and pay period, and on success UserPlan,
        /// RecurringAmount and StoragePlan are saved.
        /// </summary>
        public int UpgradeUserPlan(int UserCount)
        {
            int UserPlan = -1;
            int NewUserPlan = -1;
            double upfrontAmt = 0, amt, newUpFrontAmt = 0;
            string ProfileId = "";
            string EditionType = "";
            string SubType = "";
            bool Gcd_AcademicPrice = false;
            int StoragePlan = 0;

            try
            {
                user.MetaResult result = User_GetAccountInfo(null);
                if (result == null || result.Success == false)
                    return -1;

                foreach (user.NamedValue namedValue in result.MetaList)
                {
                    if (string.Compare(namedValue.Name, "UserPlan", true) == 0)
                    {
                        // A parse failure here or on StoragePlan throws and ends in -1 through the
                        // catch.
                        UserPlan = int.Parse(namedValue.Value);
                        continue;
                    }

                    if (string.Compare(namedValue.Name, "PaypalProfileId", true) == 0)
                    {
                        ProfileId = namedValue.Value;
                        continue;
                    }

                    if (string.Compare(namedValue.Name, "AccountProdType", true) == 0)
                    {
                        EditionType = namedValue.Value;
                        continue;
                    }

                    if (string.Compare(namedValue.Name, "AccountProdSubType", true) == 0)
                    {
                        SubType = namedValue.Value;
                        continue;
                    }

                    if (string.Compare(namedValue.Name, "Gcd_AcademicPrice", true) == 0)
                    {
                        if (string.Compare(namedValue.Value, TRUE, true) == 0)
                            Gcd_AcademicPrice = true;
                        continue;
                    }

                    if (string.Compare(namedValue.Name, "StoragePlan", true) == 0)
                    {
                        // StoragePlan starts at 0 in this method, so a missing entry counts as no
                        // storage, unlike UpgradeStoragePlan, which requires the entry.
                        StoragePlan = int.Parse(namedValue.Value);
                        continue;
                    }
                }

                if (UserPlan == -1 || string.IsNullOrEmpty(ProfileId))
                    return -1;

                user.UserBillingInfo billingInfo = QueryRecurringInfo(ProfileId);
                if (billingInfo == null)
                    return -1;

                // No edition means flat per-user pricing. Example, yearly, UserCount 2, current
                // amount 50: upfront is 107.784 and the new recurring amount 157.784, which
                // UpdateBillingPlan rounds to 107.78 and 157.78. Monthly, the same case gives
                // upfront 0 and recurring 2 × 4.99 + 50 = 59.98.
                if (string.IsNullOrEmpty(EditionType) == true)
                {
                    amt = double.Parse(billingInfo.AMT);
                    if (string.Compare(billingInfo.PAYPERIOD, "YEAR", true) == 0)
                    {
                        newUpFrontAmt = UserCount * 4.99 * 12 * 0.9 + amt;
                        upfrontAmt = UserCount * 4.99 * 12 * 0.9;                      
                    }
                    else
                    {
                        newUpFrontAmt = UserCount * 4.99 + amt;
                        upfrontAmt = 0;
                    }
                }
                else if(string.Compare(EditionType, "prof", true) == 0)
                {
                    user.PaymentInfo G1 = user.Common.GetPaymentInfo(ProductEdition.Prof, Gcd_AcademicPrice, UserPlan, false, false, false, 0);
                    user.PaymentInfo G2 = user.Common.GetPaymentInfo(ProductEdition.Prof, Gcd_AcademicPrice, (UserPlan + UserCount), false, false, false, 0);
                    upfrontAmt = G2.UpfrontAmount - G1.UpfrontAmount;
                    newUpFrontAmt = double.Parse(billingInfo.AMT);
                }
                else if (string.Compare(EditionType, "prem", true) == 0)
                {
                    user.PaymentInfo G1 = user.Common.GetPaymentInfo(ProductEdition.Prem, Gcd_AcademicPrice, UserPlan, false, true, false, 0);
                    user.PaymentInfo G2 = user.Common.GetPaymentInfo(ProductEdition.Prem, Gcd_AcademicPrice, (UserPlan + UserCount), false, true, false, 0);
                    upfrontAmt = G2.UpfrontAmount - G1.UpfrontAmount;
                    newUpFrontAmt = G2.RecurringAmount;

                    if (string.IsNullOrEmpty(SubType) == false && string.Compare(SubType, "prof", true) == 0)
                    {
                        user.PaymentInfo G11 = user.Common.GetPaymentInfo(ProductEdition.Prof, Gcd_AcademicPrice, UserPlan, false, true, false, 0);
                        user.PaymentInfo G22 = user.Common.GetPaymentInfo(ProductEdition.Prof, Gcd_AcademicPrice, (UserPlan + UserCount), false, true, false, 0);
                        upfrontAmt = G22.UpfrontAmount - G11.UpfrontAmount;
                    }                                            
                    StoragePlan += 10 * UserCount;
                }
                else if (string.Compare(EditionType, "team", true) == 0)
                {
                    bool yearly = string.Compare(billingInfo.PAYPERIOD, "YEAR", true) == 0;
                    user.PaymentInfo G1 = user.Common.GetPaymentInfo(ProductEdition.Team, false, UserPlan, false, yearly, false, 0);
                    user.PaymentInfo G2 = user.Common.GetPaymentInfo(ProductEdition.Team, false, (UserPlan + UserCount), false, yearly, false, 0);
                    upfrontAmt = G2.UpfrontAmount - G1.UpfrontAmount;
                    newUpFrontAmt = G2.RecurringAmount;
                }
                else
                {
                    // Any other edition ends without a billing call.
                    return -1;
                }               

                // Example: UserPlan 5 and UserCount 2 give 7, the value saved and returned.
                NewUserPlan = UserCount + UserPlan;

                // upfrontAmt goes in as the optional one-off charge, added only when positive, and
                // newUpFrontAmt as the recurring amount. The start date and period are copied from
                // the profile, so the billing cycle is unchanged.
                if (this.UpdateBillingPlan((decimal)upfrontAmt, 
                    newUpFrontAmt, 
                    billingInfo.PROFILENAME, 
                    ProfileId, 
                    billingInfo.NEXTPAYMENT, 
                    billingInfo.PAYPERIOD))
                {
                    List<user.NamedValue> metas = new List<user.NamedValue>();
                    user.NamedValue meta = new user.NamedValue();
                    meta.Name = "UserPlan";
                    meta.Value = NewUserPlan.ToString();
                    metas.Add(meta);

                    meta = new user.NamedValue();
                    meta.Name = "RecurringAmount";
                    meta.Value = newUpFrontAmt.ToString();
                    metas.Add(meta);

                    meta = new user.NamedValue();
                    meta.Name = "StoragePlan";
                    meta.Value = StoragePlan.ToString();
                    metas.Add(meta);

                    this.User_SetAccountInfo(metas);

                    // The notification runs only when the installation check returns true. Any
                    // exception from it is swallowed, so a failed mail never turns a completed
                    // upgrade into -1.
                    try
                    {
                        if(user.Common.IsTallanorInstallation())
                        {
                            user.EmailUtils.SendCustomerEmail("support@vendor.example", "User upgrade:" + ProfileId + ", New Recurring amount:" + newUpFrontAmt + ", New user plan:" + NewUserPlan, "", true);
                        }
                    }
                    catch (Exception) { }
                    return NewUserPlan;
                }
            }
            catch (Exception)
            {
                return -1;
            }

            return -1;
        }

        /// <summary>
        /// Adds storage in GBCount units and returns the new StoragePlan, or -1. Accounts whose
        /// BYOC entry is true are refused, and StoragePlan and PaypalProfileId must both be
        /// present. The price is a flat per-unit amount on top of the current amount, using the
        /// yearly formula for yearly profiles.
        /// </summary>
        public int UpgradeStoragePlan(int GBCount)
        {
            int UserPlan = -1;
            // -1 marks a missing StoragePlan entry, which ends the upgrade.
            int StoragePlan = -1;
            double upfrontAmt = 0, amt;

            string ProfileId = "";
            string EditionType = "";

            try
            {
                user.MetaResult result = User_GetAccountInfo(null);
                if (result == null || result.Success == false)
                    return -1;

                foreach (user.NamedValue namedValue in result.MetaList)
                {
                    if (string.Compare(namedValue.Name, "StoragePlan", true) == 0)
                    {
                        StoragePlan = int.Parse(namedValue.Value);
                        continue;
                    }

                    if (string.Compare(namedValue.Name, "BYOC", true) == 0)
                    {
                        // BYOC true, in any case, returns -1 at once, before the rest of the list
                        // is read.
                        if (string.Compare(namedValue.Value, TRUE, true) == 0)
                            return -1;
                        continue;
                    }

                    if (string.Compare(namedValue.Name, "PaypalProfileId", true) == 0)
                    {
                        ProfileId = namedValue.Value;
                        continue;
                    }
                }

                if (StoragePlan == -1 || string.IsNullOrEmpty(ProfileId))
                    return -1;

                user.UserBillingInfo billingInfo = QueryRecurringInfo(ProfileId);
                if (billingInfo == null)
                    return -1;

                // Example, yearly, GBCount 3, current amount 20: 3 × 2.99 × 12 × 0.9 + 20 =
                // 116.876, which UpdateBillingPlan rounds to 116.88. Monthly gives 3 × 2.99 + 20 =
                // 28.97. Both branches reset amt to 0.
                amt = double.Parse(billingInfo.AMT);
                if (string.Compare(billingInfo.PAYPERIOD, "YEAR", true) == 0)
                {
                    upfrontAmt = GBCount * 2.99 * 12 * 0.9 + amt;
                    amt = 0;
                }
                else
                {
                    upfrontAmt = GBCount * 2.99 + amt;
                    amt = 0;
                }

                // Storage plan grows by ten per unit, so 40 with GBCount 3 becomes 70.
                StoragePlan = GBCount * 10 + StoragePlan;

                // amt is 0 here, so no optional charge is made. upfrontAmt, the full new total, is
                // passed as the recurring amount and later saved as RecurringAmount.
                if (this.UpdateBillingPlan((decimal)amt,
                    upfrontAmt,
                    billingInfo.PROFILENAME,
                    ProfileId,
                    billingInfo.NEXTPAYMENT,
                    billingInfo.PAYPERIOD))
                {
                    List<user.NamedValue> metas = new List<user.NamedValue>();
                    user.NamedValue meta = new user.NamedValue();
                    meta.Name = "StoragePlan";
                    meta.Value = StoragePlan.ToString();
                    metas.Add(meta);

                    meta = new user.NamedValue();
                    meta.Name = "RecurringAmount";
                    meta.Value = upfrontAmt.ToString();
                    metas.Add(meta);

                    this.User_SetAccountInfo(metas);

                    try
                    {
                        if (user.Common.IsTallanorInstallation())
                        {
                            user.EmailUtils.SendCustomerEmail("support@vendor.example", "Storage upgrade:" + ProfileId + ", New Recurring amount:" + upfrontAmt + ", New storage plan:" + StoragePlan, "", true);
                        }
                    }
                    catch (Exception) { }
                    return StoragePlan;
                }

            }
            catch (Exception)
            {
                return -1;
            }

            return -1;
        }

        /// <summary>
        /// Enumerates directory users through the default load-balancer node's
        /// m_LocalStorageEndPoint instead of UserEndPoint. InstanceId is omitted when null, while
        /// Filter is always written, with a null Filter as an empty element.
        /// </summary>
        public user.MetaResult User_EnumADSUsers(string InstanceId, string Filter)
        {
            user.LoadbalanceInfo Info = user.LoadBalancer.GetDefaultLBNode();
            string url = Info.m_LocalStorageEndPoint + "enumadsuser";
            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("EnumADSUser", "http://tempuri.org/");
                if (InstanceId != null)
                {
                    writer.WriteElementString("InstanceId", InstanceId);
                }

                 writer.WriteElementString("Filter", Filter);
              
                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    user.MetaResult result = new user.MetaResult();
                    Object _ret = HttpPost(url, message, result.GetType(), "EnumADSUserResult");

                    user.MetaResult _newret = _ret as user.MetaResult;
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    writer.Close();
                    return _ret as user.MetaResult;
                }
            }
        }

        /// <summary>
        /// Authenticates a directory user at the same node as User_EnumADSUsers. InstanceId, UserId
        /// and Pwd are all written unconditionally.
        /// </summary>
        public user.Result User_AuthADSUsers(string InstanceId, string UserId, string Pwd)
        {
            user.LoadbalanceInfo Info = user.LoadBalancer.GetDefaultLBNode();
            string url = Info.m_LocalStorageEndPoint + "authadsuser";
            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, new UTF8Encoding()))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("AuthADSUser", "http://tempuri.org/");
                writer.WriteElementString("InstanceId", InstanceId);
                writer.WriteElementString("UserId", UserId);
                writer.WriteElementString("Pwd", Pwd);

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader stream = new StreamReader(ms))
                {
                    string message = stream.ReadToEnd();

                    user.Result result = new user.Result();
                    Object _ret = HttpPost(url, message, result.GetType(), "AuthADSUserResult");

                    user.Result _newret = _ret as user.Result;
                    if (_newret == null)
                    {
                        result.Success = false;
                        result.Reason = _ret as string;
                        return result;
                    }

                    writer.Close();
                    return _ret as user.Result;
                }
            }
        }

        // Apps
        public List<AppNode> App_EnumStorage()
        {
            // Lists storage nodes by GET. No fallback object is built: anything but a
            // List<AppNode>, including an error string, comes back as null, so callers see only
            // null on failure.
            string url = UserEndPoint + "enumstorage";

            List<AppNode> result = new List<AppNode>();
            Object _ret = HttpGet(url, result.GetType(), "EnumStorageResult");

            return _ret as List<AppNode>;
        }

        public AppNode App_GetStorage(Guid Guid)
        {
            // Reads one storage node from AppEndpoint, with the GUID in hyphenated form and,
            // unlike SysEnumShareForUser, no braces. A reply of another type yields null.
            string url = AppEndpoint + "getstorage?uid="+Guid.ToString();

            AppNode result = new AppNode();
            Object _ret = HttpGet(url, result.GetType(), "GetStorageResult");

            return _ret as AppNode;
        }
    }
}
