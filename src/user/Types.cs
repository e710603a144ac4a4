using System;
using System.Collections.Generic;

namespace user
{
    public class Result
    {
        public bool Success;
        public string Reason;
    }

    public class NamedValue
    {
        public string Name;
        public string Value;
    }

    public class MetaResult : Result
    {
        public List<NamedValue> MetaList = new List<NamedValue>();
    }

    public class UserRecord
    {
        public Guid UserId;
        public Guid DomainId;
        public string Email;
        public string FirstName;
        public string LastName;
        public bool IsAdmin;
        public string ProductType;
        public string Edition;
        public bool HasStorage;
        public bool SnapshotBackup;
        public bool MountCloudStorage;
        public bool EnforceQuotaOnClient;
    }

    public class LoginResult : Result
    {
        public string Cookie;
        public UserRecord User;
    }

    public class EnumUserResult : Result
    {
        public List<UserRecord> Users = new List<UserRecord>();
    }

    public class QueryUserResult : Result
    {
        public UserRecord User;
    }

    public class GuidResult : Result
    {
        public Guid Guid;
    }

    public class QuotaResult : Result
    {
        public long Quota;
        public long Used;
    }

    public class Share
    {
        public Guid Guid;
        public Guid Owner;
        public string Name;
        public string DirLocation;
        public DateTime? Expires;
    }

    public class ShareResult : Result
    {
        public List<Share> Shares = new List<Share>();
    }

    public class ShareForSysResult : ShareResult
    {
    }

    public class ACLEntry
    {
        public Guid UserGuid;
        public Guid ShareGuid;
        public bool AllowDeny;
        public bool CanRead;
        public bool CanWrite;
    }

    public class ACLResult : Result
    {
        public List<ACLEntry> Entries = new List<ACLEntry>();
    }

    public class PeerShare
    {
        public Guid Guid;
        public Guid Owner;
        public string Name;
        public string PathLocation;
        public bool IsDir;
        public string Memo;
        public DateTime? Expires;
        public long FileSize;
    }

    public class PeerShareResult : Result
    {
        public List<PeerShare> Shares = new List<PeerShare>();
    }

    public class PeerReceivedResult : PeerShareResult
    {
    }

    public class PeerACLEntry
    {
        public Guid ShareGuid;
        public string UserEmail;
        public bool CanRead;
        public bool CanWrite;
        public bool CanDelete;
        public DateTime Expires;
    }

    public class PeerACLResult : Result
    {
        public List<PeerACLEntry> Entries = new List<PeerACLEntry>();
    }

    public class AppNode
    {
        public Guid Guid;
        public string Name;
        public string Value;
    }

    public class UserBillingInfo
    {
        public string NEXTPAYMENT;
        public string AMT;
        public string STATUS;
        public string PAYPERIOD;
        public string PROFILENAME;
    }

    public class PaymentInfo
    {
        public double UpfrontAmount;
        public double RecurringAmount;
    }

    public enum ProductEdition
    {
        Prof,
        Prem,
        Team
    }

    public class LoadbalanceInfo
    {
        public string m_UserManagementRoot;
        public string m_LocalStorageEndPoint;
    }
}
