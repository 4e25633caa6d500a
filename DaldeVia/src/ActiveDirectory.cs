using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace DaldeVia
{
    /// <summary>
    /// Results come back in two styles. The group and local-group methods fill Message as
    /// "Action&lt;TAB&gt;\"target\"&lt;TAB&gt;result". The site, OU, move and user methods give a
    /// sentence plus a verbose level, where 0 means the change was made or simulated, 1 an error,
    /// and 2 nothing to do or not found. Many take ForReal; when it is false they still check
    /// existence but write nothing, and report "(Not Real)" or "(No Commit)".
    /// </summary>
    public static class ActiveDirectory
    {
        /// <summary>
        /// userAccountControl is a bit mask with one bit per constant here, so a flag is set by
        /// OR-ing it in and tested by AND-ing with it.
        /// </summary>
        const long ADS_UF_SCRIPT = 0x0001;
        /// <summary>
        /// DisableUser ORs this bit into the current value and leaves the other bits as they are. A
        /// normal account with 0x0200 (512) becomes 0x0202 (514).
        /// </summary>
        const long ADS_UF_ACCOUNTDISABLE = 0x0002;
        const long ADS_UF_HOMEDIR_REQUIRED = 0x0008;
        const long ADS_UF_LOCKOUT = 0x0010;
        const long ADS_UF_PASSWD_NOTREQD = 0x0020;
        const long ADS_UF_PASSWD_CANT_CHANGE = 0x0040;
        const long ADS_UF_ENCRYPTED_TEXT_PASSWORD_ALLOWED = 0x0080;
        const long ADS_UF_TEMP_DUPLICATE_ACCOUNT = 0x0100;
        const long ADS_UF_NORMAL_ACCOUNT = 0x0200;

        /// <summary>
        /// Escapes the characters that LDAP filter syntax gives meaning to, writing each as a
        /// backslash and two hex digits, so a value inside "(attr=value)" matches literally.
        /// Example: "Sales (EU)*" becomes "Sales \28EU\29\2a". Null or empty input comes back
        /// unchanged. Each filter below that embeds caller input passes it through here. It escapes
        /// filter values only, not parts of a DN path.
        /// </summary>
        static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            StringBuilder escaped = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    // The backslash is escaped as well because it is the escape character itself;
                    // left raw, an input "a\28" would be read by the server as "a(".
                    case '\\': escaped.Append(@"\5c"); break;
                    case '*': escaped.Append(@"\2a"); break;
                    case '(': escaped.Append(@"\28"); break;
                    case ')': escaped.Append(@"\29"); break;
                    case '\0': escaped.Append(@"\00"); break;
                    default: escaped.Append(c); break;
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Walks the subtree under OUPath, for example "OU=IT,DC=corp,DC=local", binding as the
        /// current process, and appends one Computer per result to the caller's list without
        /// clearing it first. Returns false only when the bind or the search throws, and any
        /// entries added before that stay in the list.
        /// </summary>
        static public bool GetComputers(string OUPath, ref List<Models.Computer> Computers)
        {
            try
            {
                using DirectoryEntry de = new DirectoryEntry("LDAP://" + OUPath);
                using (DirectorySearcher ds = new DirectorySearcher())
                {
                    ds.SearchRoot = de;
                    // A nonzero PageSize makes the searcher request results in pages, so a subtree
                    // larger than the server's per-query limit still comes back whole.
                    ds.PageSize = 1000;
                    ds.Filter = "(objectCategory=computer)";
                    ds.PropertiesToLoad.Add("memberOf");
                    ds.PropertiesToLoad.Add("distinguishedName");
                    ds.PropertiesToLoad.Add("description");
                    ds.PropertiesToLoad.Add("userAccountControl");
                    ds.PropertiesToLoad.Add("lastLogonTimestamp");
                    ds.PropertiesToLoad.Add("lastLogon");
                    ds.PropertiesToLoad.Add("pwdLastSet");
                    ds.PropertiesToLoad.Add("whenCreated");
                    ds.PropertiesToLoad.Add("operatingSystem");
                    ds.PropertiesToLoad.Add("cn");
                    ds.SearchScope = SearchScope.Subtree;
                    using SearchResultCollection results = ds.FindAll();
                    foreach (SearchResult sr in results)
                    {
                        // A result that throws while being read is dropped on its own, and the
                        // loop carries on with the next one.
                        try
                        {
                            Models.Computer computer = new Models.Computer();
                            if (sr.Properties.Contains("cn"))
                            {
                                computer.ComputerName = sr.Properties["cn"][0].ToString();
                            }
                            if (sr.Properties.Contains("distinguishedName"))
                            {
                                computer.DistinguishedName = sr.Properties["distinguishedName"][0].ToString();
                            }
                            if (sr.Properties.Contains("operatingSystem"))
                            {
                                computer.OperatingSystem = sr.Properties["operatingSystem"][0].ToString();
                            }
                            // An attribute missing from a result only leaves its Computer field
                            // unset; the entry is still added.
                            Computers.Add(computer);
                        }
                        catch { }
                    }
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Creates a group named GroupName directly under OUPath, binding as the current process.
        /// GroupName becomes both the CN in the path and the sAMAccountName, so it must not hold
        /// characters that have meaning in a DN, such as a comma. An existing group counts as
        /// success, which lets callers such as CreateAdminGroup run repeatedly; only a failed
        /// create returns false.
        /// </summary>
        static public bool CreateActiveDirectoryGroup(string OUPath, string GroupName, out string Message)
        {
            string sPath = "LDAP://CN=" + GroupName + "," + OUPath;
            // This check sits outside the try, so any exception it throws reaches the caller
            // instead of becoming a message. In CreateAdminGroup, that caller's own catch handles
            // it.
            if (!DirectoryEntry.Exists(sPath))
            {
                try
                {
                    DirectoryEntry domain = new DirectoryEntry("LDAP://" + OUPath);
                    // Children.Add only stages the group. CommitChanges writes it, and
                    // sAMAccountName is set before that so the group is created with the same
                    // account name as its CN.
                    DirectoryEntry group = domain.Children.Add("CN=" + GroupName, "group");
                    group.Properties["sAmAccountName"].Value = GroupName;
                    group.CommitChanges();
                    Message = string.Format("{0}\t\"{1}\"\t{2}", "CreateGroup", sPath, "Created");
                    return true;
                }
                catch (Exception ex)
                {
                    Message = string.Format("{0}\t\"{1}\"\t{2}", "CreateGroup", sPath, ex.Message);
                    return false;
                }
            }
            else
            {
                Message = string.Format("{0}\t\"{1}\"\t{2}", "CreateGroup", sPath, "Group already exists");
                return true;
            }
        }
        /// <summary>
        /// Does the same job as the overload above, but against DomainInfo's domain with its
        /// credentials. It also sets description and managedBy, and returns the SID string of the
        /// new or existing group. SID stays "" when the group is absent and creation fails.
        /// </summary>
        static public bool CreateActiveDirectoryGroup(
            Models.DomainInfo DomainInfo,
            string OUPath,
            string GroupName,
            string GroupDescription,
            string GroupOwner,
            out string Message,
            out string SID)
        {
            string sPath = @"LDAP://" + DomainInfo.FQDN + @"/CN=" + GroupName + "," + OUPath;
            bool GroupExists = false;
            // Building the entry does not contact the server. The objectSid read below is what
            // binds, and a missing object shows up there as a COMException.
            DirectoryEntry CheckGroup = new DirectoryEntry(sPath);
            CheckGroup.Username = string.Format(@"{0}\{1}", DomainInfo.NetBIOS, DomainInfo.UserName);
            CheckGroup.Password = DomainInfo.Password;
            try
            {
                // Only a COMException marks the group as absent; any other exception from this
                // read is not caught and leaves the method. SecurityIdentifier turns the binary
                // objectSid, read from offset 0, into its string form.
                SID = new System.Security.Principal.SecurityIdentifier(CheckGroup.Properties["objectSid"][0] as byte[], 0).Value;
                GroupExists = true;
            }
            catch (COMException)
            {
                SID = "";
                GroupExists = false;
            }

            if (!GroupExists)
            {
                try
                {
                    // The parent OU is bound with the same credentials, and the group is staged
                    // under it with CN and sAMAccountName both set to GroupName.
                    DirectoryEntry domain = new DirectoryEntry(@"LDAP://" + DomainInfo.FQDN + @"/" + OUPath,
                   string.Format(@"{0}\{1}", DomainInfo.NetBIOS, DomainInfo.UserName), DomainInfo.Password);
                    DirectoryEntry Group = domain.Children.Add("CN=" + GroupName, "group");
                    Group.Properties["sAMAccountName"].Value = GroupName;
                    Group.Properties["description"].Value = GroupDescription;
                    // managedBy takes the owner's DN from GetObjectDn, which looks GroupOwner up
                    // by cn first and then by sAMAccountName.
                    Group.Properties["managedBy"].Value = GetObjectDn(GroupOwner, DomainInfo);
                    Group.CommitChanges();
                    // The SID is read from the entry after the commit, once the directory has
                    // assigned one to the new group.
                    SID = new System.Security.Principal.SecurityIdentifier(Group.Properties["objectSid"][0] as byte[], 0).Value;
                    Message = string.Format("{0}\t\"{1}\"\t{2}", "CreateGroup", sPath, "Created");
                    return true;
                }
                catch (Exception ex)
                {
                    Message = string.Format("{0}\t\"{1}\"\t{2}", "CreateGroup", sPath, ex.Message);
                    return false;
                }
            }
            else
            {
                Message = string.Format("{0}\t\"{1}\"\t{2}", "CreateGroup", sPath, "Group already exists");
                return true;
            }
        }
        /// <summary>
        /// Works like the creating overload, but picks the first free name made of GroupNameBase
        /// plus a zero-padded counter starting at 1. With GroupNameBase "APP-" and Padding 3 it
        /// tries "APP-001", then "APP-002", and so on, and creates the first name whose entry
        /// cannot be bound. The chosen name comes back in GroupName and its SID in GroupSID.
        /// Padding only sets a minimum width, so counter 1000 with Padding 3 gives "APP-1000".
        /// </summary>
        static public bool CreateActiveDirectoryGroupWithTieBreaker(
            Models.DomainInfo DomainInfo,
            string OUPath,
            string GroupNameBase,
            string GroupDescription,
            string GroupOwner,
            int Padding,
            out string Message,
            out string GroupName,
            out string GroupSID)
        {
            GroupName = "";
            GroupSID = "";
            bool GroupExists = false;
            int Incremental = 0;
            string sPath = "";
            DirectoryEntry CheckGroup = new DirectoryEntry(DomainInfo.DN);
            CheckGroup.Username = string.Format(@"{0}\{1}", DomainInfo.NetBIOS, DomainInfo.UserName);
            CheckGroup.Password = DomainInfo.Password;

            try
            {
                do
                {
                    Incremental++;
                    // PadLeft pads the counter's digits with zeros to Padding characters, and a
                    // Padding of 0 leaves them as they are. A negative Padding makes PadLeft
                    // throw, and the outer catch turns that into false.
                    GroupName = string.Format("{0}{1}", GroupNameBase, Incremental.ToString().PadLeft(Padding, '0'));

                    sPath = @"LDAP://" + DomainInfo.FQDN + @"/CN=" + GroupName + "," + OUPath;
                    CheckGroup = new DirectoryEntry(sPath);
                    CheckGroup.Username = string.Format(@"{0}\{1}", DomainInfo.NetBIOS, DomainInfo.UserName);
                    CheckGroup.Password = DomainInfo.Password;

                    // Existence is tested with the same objectSid read as in the overload above. A
                    // COMException means the name is free and ends the loop; any other exception
                    // leaves the loop and reaches the outer catch.
                    try
                    {
                        GroupSID = new System.Security.Principal.SecurityIdentifier(CheckGroup.Properties["objectSid"][0] as byte[], 0).Value;
                        GroupExists = true;
                    }
                    catch (COMException)
                    {
                        GroupExists = false;
                    }
                } while (GroupExists);

                // The loop exits only when GroupExists is false, so this branch is always taken
                // once the loop ends.
                if (!GroupExists)
                {
                    try
                    {
                        DirectoryEntry domain = new DirectoryEntry(@"LDAP://" + DomainInfo.FQDN + @"/" + OUPath,
                       string.Format(@"{0}\{1}", DomainInfo.NetBIOS, DomainInfo.UserName), DomainInfo.Password);
                        DirectoryEntry Group = domain.Children.Add("CN=" + GroupName, "group");
                        Group.Properties["sAMAccountName"].Value = GroupName;
                        Group.Properties["description"].Value = GroupDescription;
                        Group.Properties["managedBy"].Value = GetObjectDn(GroupOwner, DomainInfo);
                        Group.CommitChanges();
                        GroupSID = new System.Security.Principal.SecurityIdentifier(Group.Properties["objectSid"][0] as byte[], 0).Value;
                        Message = string.Format("{0}\t\"{1}\"\t{2}", "CreateGroup", sPath, "Created");
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Message = string.Format("{0}\t\"{1}\"\t{2}", "CreateGroup", sPath, ex.Message);
                    }
                }
                else
                {
                    Message = string.Format("{0}\t\"{1}\"\t{2}", "CreateGroup", sPath, "Group already exists");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Message = string.Format("{0}\t\"{1}\"\t{2}", "CreateGroup", sPath, ex.Message);
            }
            // This return is reached only after a failed create or an exception in the naming
            // loop; in both cases the catch that ran has already set Message.
            return false;
        }
        /// <summary>
        /// Adds a member to a group found by name anywhere in the current domain, binding as the
        /// current process. Both names are resolved through GetObjectDn, which tries cn first and
        /// then sAMAccountName. Returns true when the member was added or was already present, and
        /// false when the group cannot be found or the change throws.
        /// </summary>
        static public bool AddMemberToActiveDirectoryGroup(string GroupName, string GroupMemberName, out string Message)
        {
            string GroupDN = ActiveDirectory.GetObjectDn(GroupName);
            string sPath = string.IsNullOrEmpty(GroupDN) ? GroupDN : "LDAP://" + GroupDN;
            if (!string.IsNullOrEmpty(sPath))
            {
                if (DirectoryEntry.Exists(sPath))
                {
                    try
                    {
                        DirectoryEntry group = new DirectoryEntry(sPath);
                        string MemberDN = ActiveDirectory.GetObjectDn(GroupMemberName);
                        // The member attribute holds DNs, so membership is tested against the
                        // exact DN value before adding, and a member already present is reported
                        // rather than added twice.
                        if (!group.Properties["member"].Contains(MemberDN))
                        {
                            group.Properties["member"].Add(MemberDN);
                            group.CommitChanges();
                            Message = string.Format("{0}\t\"{1}\"\t{2}", "AddMembersToActiveDirectoryGroup", sPath + "|" + GroupMemberName, "Added to group");
                        }
                        else
                        {
                            // Here "Group already exists" means the member was already in the
                            // group. CreateAdminGroup tests Message for this ending, so the
                            // wording must stay as it is.
                            Message = string.Format("{0}\t\"{1}\"\t{2}", "AddMembersToActiveDirectoryGroup", sPath + "|" + GroupMemberName, "Group already exists");
                        }
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Message = string.Format("{0}\t\"{1}\"\t{2}", "AddMembersToActiveDirectoryGroup", sPath + "|" + GroupMemberName, ex.Message);
                    }
                }
                else
                {
                    Message = string.Format("{0}\t\"{1}\"\t{2}", "AddMembersToActiveDirectoryGroup", sPath + "|" + GroupMemberName , "Group does not exists");
                }
            }
            else
            {
                Message = string.Format("{0}\t\"{1}\"\t{2}", "AddMembersToActiveDirectoryGroup", sPath + "|" + GroupMemberName, "Group does not exists");
            }
            return false;
        }
        static public bool AddMemberToActiveDirectoryGroup(string OUPath, string GroupName, string GroupMemberName, out string Message)
        {
            string sPath = "LDAP://CN=" + GroupName + "," + OUPath;
            if (DirectoryEntry.Exists(sPath))
            {
                try
                {
                    DirectoryEntry group = new DirectoryEntry(sPath);
                    string MemberDN = ActiveDirectory.GetObjectDn(GroupMemberName);
                    if (!group.Properties["member"].Contains(MemberDN))
                    {
                        group.Properties["member"].Add(MemberDN);
                        group.CommitChanges();
                        Message = string.Format("{0}\t\"{1}\"\t{2}", "AddMembersToActiveDirectoryGroup", sPath + "|" + GroupMemberName, "Added to group");
                    }
                    else
                    {
                        Message = string.Format("{0}\t\"{1}\"\t{2}", "AddMembersToActiveDirectoryGroup", sPath + "|" + GroupMemberName, "Group already exists");
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Message = string.Format("{0}\t\"{1}\"\t{2}", "AddMembersToActiveDirectoryGroup", sPath + "|" + GroupMemberName, ex.Message);
                }
            }
            else
            {
                Message = string.Format("{0}\t\"{1}\"\t{2}", "AddMembersToActiveDirectoryGroup", sPath + "|" + GroupMemberName, "Group does not exists");
            }
            return false;
        }
        /// <summary>
        /// Reads defaultNamingContext, for example "DC=corp,DC=local", from the RootDSE of the
        /// domain the current process belongs to. Any failure gives "".
        /// </summary>
        static public string GetDefaultNamingContext()
        {
            try
            {
                using (DirectoryEntry dse = new DirectoryEntry("LDAP://RootDSE"))
                {
                    return dse.Properties["defaultNamingContext"].Value.ToString();
                }
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Finds an object's DN in the current domain by name. An exact cn match is tried first,
        /// and sAMAccountName only if that finds nothing, so a cn match wins when the two name
        /// different objects. FindOne keeps only the first hit, so a cn shared by objects in
        /// different OUs yields just one of them. Returns null when neither search matches or
        /// anything throws.
        /// </summary>
        static public string GetObjectDn(string ObjectName)
        {
            try
            {
                using (DirectoryEntry deDomain = new DirectoryEntry("LDAP://" + ActiveDirectory.GetDefaultNamingContext()))
                {
                    using (DirectorySearcher ds = new DirectorySearcher(deDomain, string.Format("(cn={0})", EscapeLdapFilterValue(ObjectName))))
                    {
                        SearchResult sr = ds.FindOne();
                        if (sr != null)
                        {
                            using (DirectoryEntry de = sr.GetDirectoryEntry())
                            {
                                return (string)de.Properties["distinguishedName"].Value;
                            }
                        }
                    }
                    using (DirectorySearcher ds = new DirectorySearcher(deDomain, string.Format("(sAMAccountName={0})", EscapeLdapFilterValue(ObjectName))))
                    {
                        SearchResult sr = ds.FindOne();
                        if (sr != null)
                        {
                            using (DirectoryEntry de = sr.GetDirectoryEntry())
                            {
                                return (string)de.Properties["distinguishedName"].Value;
                            }
                        }
                    }
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Uses the same two-step lookup as above, but searches the tree under DomainInfo.FQDN with
        /// its credentials. The group-creating overloads use it to fill managedBy.
        /// </summary>
        static public string GetObjectDn(string ObjectName, Models.DomainInfo DomainInfo)
        {
            try
            {
                using (DirectoryEntry deDomain = new DirectoryEntry("LDAP://" + DomainInfo.FQDN, DomainInfo.NetBIOS + "\\" + DomainInfo.UserName, DomainInfo.Password))
                {
                    using (DirectorySearcher ds = new DirectorySearcher(deDomain, string.Format("(cn={0})", EscapeLdapFilterValue(ObjectName))))
                    {
                        SearchResult sr = ds.FindOne();
                        if (sr != null)
                        {
                            using (DirectoryEntry de = sr.GetDirectoryEntry())
                            {
                                return (string)de.Properties["distinguishedName"].Value;
                            }
                        }
                    }
                    using (DirectorySearcher ds = new DirectorySearcher(deDomain, string.Format("(sAMAccountName={0})", EscapeLdapFilterValue(ObjectName))))
                    {
                        SearchResult sr = ds.FindOne();
                        if (sr != null)
                        {
                            using (DirectoryEntry de = sr.GetDirectoryEntry())
                            {
                                return (string)de.Properties["distinguishedName"].Value;
                            }
                        }
                    }
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Lists a local group on a remote machine through the WinNT provider and appends its
        /// members to the caller's list, which is not cleared. DomainMembers and LocalMembers
        /// choose which kinds to keep; with both false nothing is added, yet the call still reports
        /// success.
        /// </summary>
        static public bool RemotelyGetLocalGroupMembers(string ComputerName, string LocalGroupName, Boolean DomainMembers, Boolean LocalMembers, ref List<Models.GroupMember> GroupMembers, out string Message)
        {
            try
            {
                string localGroupPath = string.Format(@"WinNT://{0}/{1},group", ComputerName, LocalGroupName);
                using (DirectoryEntry deLocalGroup = new DirectoryEntry(localGroupPath))
                {
                    // Invoke("Members") calls the ADSI group's Members method. Each item is a
                    // native member object, wrapped in a DirectoryEntry only to read its path.
                    foreach (object member in (IEnumerable)deLocalGroup.Invoke("Members"))
                    {
                        using (DirectoryEntry deMember = new DirectoryEntry(member))
                        {
                            string s = deMember.Path.Replace("WinNT://", "");
                            string[] splits = s.Split('/');
                            if (splits.Length == 3 && LocalMembers)
                            {
                                Models.GroupMember groupMember = new Models.GroupMember();
                                groupMember.GroupMemberName = splits[2];
                                groupMember.Type = "Local";
                                groupMember.Domain = splits[1];
                                GroupMembers.Add(groupMember);
                            }
                            else if (splits.Length == 2 && DomainMembers)
                            {
                                Models.GroupMember groupMember = new Models.GroupMember();
                                groupMember.GroupMemberName = splits[1];
                                groupMember.Type = "Domain";
                                groupMember.Domain = splits[0];
                                GroupMembers.Add(groupMember);
                            }
                        }
                    }
                }
                Message = string.Format("{0}\t\"{1}\"\t{2}", "RemotelyGetLocalGroupMembers", ComputerName + "|" + LocalGroupName, "Success");
                return true;
            }
            catch (Exception ex)
            {
                Message = string.Format("{0}\t\"{1}\"\t{2}", "RemotelyGetLocalGroupMembers", ComputerName + "|" + LocalGroupName, ex.Message);
                return false;
            }
        }
        static public bool RemotelyAddDomainGroupToLocalGroup(string ComputerName, string DomainName, string DomainGroupName, string LocalGroupName, out string Message)
        {
            try
            {
                string groupPath = string.Format(@"WinNT://{0}/{1},group", DomainName, DomainGroupName);
                string localGroupPath = string.Format(@"WinNT://{0}/{1},group", ComputerName, LocalGroupName);
                using (DirectoryEntry deLocalGroup = new DirectoryEntry(localGroupPath))
                {
                    // The ADSI Add method takes the member's ADsPath as its only argument.
                    deLocalGroup.Invoke("Add", new object[] { groupPath });
                    deLocalGroup.CommitChanges();
                }
                Message = string.Format("{0}\t\"{1}\"\t{2}", "RemotelyAddDomainUserToGroup", ComputerName + "|" + LocalGroupName + "|" + DomainGroupName, "Domain group added to local group");
                return true;
            }
            catch (Exception ex)
            {
                // Invoke wraps the provider's error in a TargetInvocationException, so the inner
                // exception carries the readable message; the outer one is used only when there is
                // no inner. The "already a member" test is a plain substring match on that text.
                Exception innerException = ex.InnerException ?? ex;
                if (innerException.Message.Contains("already a member"))
                {
                    Message = string.Format("{0}\t\"{1}\"\t{2}", "RemotelyAddDomainUserToGroup", ComputerName + "|" + LocalGroupName + "|" + DomainGroupName, "The specified account name is already a member of the group.");
                    return true;
                }
                else
                {
                    Message = string.Format("{0}\t\"{1}\"\t{2}", "RemotelyAddDomainUserToGroup", ComputerName + "|" + LocalGroupName + "|" + DomainGroupName, innerException.Message);
                    return false;
                }
            }
        }
        /// <summary>
        /// Reverses the method above by removing the domain group from the remote local group.
        /// Unlike adding, every exception, whatever its message, gives false.
        /// </summary>
        static public bool RemotelyRemoveDomainGroupFromLocalGroup(string ComputerName, string DomainName, string DomainGroupName, string LocalGroupName, out string Message)
        {
            try
            {
                string groupPath = string.Format(@"WinNT://{0}/{1},group", DomainName, DomainGroupName);
                string localGroupPath = string.Format(@"WinNT://{0}/{1},group", ComputerName, LocalGroupName);
                using (DirectoryEntry deLocalGroup = new DirectoryEntry(localGroupPath))
                {
                    deLocalGroup.Invoke("Remove", new object[] { groupPath });
                    deLocalGroup.CommitChanges();
                }
                Message = string.Format("{0}\t\"{1}\"\t{2}", "RemotelyRemoveDomainGroupFromLocalGroup", ComputerName + "|" + LocalGroupName + "|" + DomainGroupName, "Domain group removed from local group");
                return true;
            }
            catch (Exception ex)
            {
                Message = string.Format("{0}\t\"{1}\"\t{2}", "RemotelyRemoveDomainGroupFromLocalGroup", ComputerName + "|" + LocalGroupName + "|" + DomainGroupName, ex.Message);
                return false;
            }
        }
        static public bool ManageGroup(string GroupScope, string GroupName, string GroupAction, string MemberScope, string MemberName, string MemberType, out string Message)
        {
            try
            {
                string memberPath = string.Format(@"WinNT://{0}/{1},{2}", MemberScope, MemberName, MemberType);
                string localGroupPath = string.Format(@"WinNT://{0}/{1},{2}", GroupScope, GroupName, "group");
                using (DirectoryEntry deLocalGroup = new DirectoryEntry(localGroupPath))
                {
                    deLocalGroup.Invoke(GroupAction, new object[] { memberPath });
                    deLocalGroup.CommitChanges();
                }
                Message = string.Format("{0}\t\"{1}\"\t{2}", "ManageGroup", GroupScope + @"\" + GroupName, MemberScope + @"\" + MemberName + "|" + GroupAction + "|" + "Success");
                return true;
            }
            catch (Exception ex)
            {
                Message = string.Format("{0}\t\"{1}\"\t{2}", "ManageGroup", GroupScope + @"\" + GroupName, MemberScope + @"\" + MemberName + "|" + GroupAction + "|" + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Makes a domain group take over the domain members of Computer's local Administrators
        /// group. In order, it creates or finds AdminGroupName in AdminGroupOU, adds that group to
        /// the machine's local administrators group, then reads the local group's domain members.
        /// Each of those first steps runs only if the one before it succeeded. Every other domain
        /// account is then added to the domain group, except Domain Admins, the admin group itself
        /// and ExcludedDomainGroups. Failed steps still give true; false comes only from an
        /// escaping exception.
        /// </summary>
        static public bool CreateAdminGroup(string DomainName, Models.Computer Computer, string AdminGroupOU, string AdminGroupName, List<string> ExcludedDomainGroups, out string Message)
        {
            Message = "";
            string BaseMessage = "";
            try
            {
                if (CreateActiveDirectoryGroup(AdminGroupOU, AdminGroupName, out BaseMessage))
                {
                    // Each step's message is appended after a line break, so the result starts
                    // with an empty line and then holds one line per step in the order they ran.
                    Message = Message + Environment.NewLine + BaseMessage;
                    if (RemotelyAddDomainGroupToLocalGroup(Computer.ComputerName, DomainName, AdminGroupName, "administrators", out BaseMessage))
                    {
                        Message = Message + Environment.NewLine + BaseMessage;
                        List<Models.GroupMember> GroupMembers = new List<Models.GroupMember>();
                        // Only domain members are listed (DomainMembers true, LocalMembers false),
                        // so local accounts in Administrators are never touched.
                        if (RemotelyGetLocalGroupMembers(Computer.ComputerName, "Administrators", true, false, ref GroupMembers, out BaseMessage))
                        {
                            Message = Message + Environment.NewLine + BaseMessage;
                            foreach (Models.GroupMember GroupMember in GroupMembers)
                            {
                                // These comparisons are exact and case-sensitive, so a name
                                // reported as "domain admins" would not be skipped. A null
                                // ExcludedDomainGroups throws here, and the method returns false.
                                if ((AdminGroupName != GroupMember.GroupMemberName) && (GroupMember.GroupMemberName != "Domain Admins") && (!ExcludedDomainGroups.Contains(GroupMember.GroupMemberName)))
                                {
                                    if (AddMemberToActiveDirectoryGroup(AdminGroupOU, AdminGroupName, GroupMember.GroupMemberName, out BaseMessage))
                                    {
                                        Message = Message + Environment.NewLine + BaseMessage;
                                        // An account is removed from the local group only when it
                                        // was already in the domain group. So on a first run it is
                                        // added to the domain group and kept locally, and a later
                                        // run removes it locally. The removal's result is logged
                                        // but does not change the return value.
                                        if (BaseMessage.EndsWith("Group already exists"))
                                        {
                                            RemotelyRemoveDomainGroupFromLocalGroup(Computer.ComputerName, DomainName, GroupMember.GroupMemberName, "administrators", out BaseMessage);
                                            Message = Message + Environment.NewLine + BaseMessage;
                                        }
                                    }
                                    else
                                    {
                                        Message = Message + Environment.NewLine + BaseMessage;
                                    }
                                }
                            }
                        }
                        else
                        {
                            Message = Message + Environment.NewLine + BaseMessage;
                        }
                    }
                    else
                    {
                        Message = Message + Environment.NewLine + BaseMessage;
                    }
                }
                else
                {
                    Message = Message + Environment.NewLine + BaseMessage;
                }
                return true;
            }
            catch (Exception ex)
            {
                Message = Message + Environment.NewLine + ex.Message;
                return false;
            }
        }
        static public string GetFQDN(string LDAPPath)
        {
            string StrWork = LDAPPath.Trim();
            if (StrWork.ToUpper().StartsWith("LDAP://"))
            {
                StrWork = StrWork.Substring(7);
            }
            StrWork = StrWork.Substring(StrWork.ToUpper().IndexOf("DC="));
            // The ",DC=" separators are replaced first so that only the leading "DC=" is left for
            // the second Replace to strip. Both ignore case, as the IndexOf above does.
            StrWork = Strings.ReplaceInsensitive(Strings.ReplaceInsensitive(StrWork, ",DC=", "."), "DC=", "");
            return StrWork;
        }
        static public string GetNetBios(string LDAPPathorFQDN)
        {
            try
            {
                // Input holding "DC=" in any case is treated as a DN or LDAP path and reduced to
                // its FQDN first; anything else is taken as an FQDN already. Any exception, for
                // example from a null argument, yields "".
                string PathWork = LDAPPathorFQDN.ToUpper().Contains("DC=") ? GetFQDN(LDAPPathorFQDN) : LDAPPathorFQDN.Trim();
                // The first label of the FQDN is taken as the NetBIOS name. Example: "corp.local"
                // gives "corp", and a single-label name such as "corp" is its own NetBIOS name.
                return PathWork.Split('.')[0];
            }
            catch
            {
                return "";
            }

        }
        /// <summary>
        /// Removes every character listed in the bracket class, spaces and dots included. Hyphens
        /// and underscores are not in the class and stay. Example: "Main Office (HQ)" becomes
        /// "MainOfficeHQ". A null input makes Regex.Replace throw, and the catch hands back that
        /// same null.
        /// </summary>
        static public string SiteSafeName(string unsafeName)
        {
            try
            {
                return Regex.Replace(unsafeName, "[{|}~\\[\\]':;<=>?@!\\\"#$%^&`()+/\\\\,*. ]", "");
            }
            catch
            {
                return unsafeName;
            }
        }
        /// <summary>
        /// Adds a subnet object to the Subnets container under
        /// CN=Sites,CN=Configuration,&lt;DomainInfo.DN&gt; and links it to SiteName, creating the
        /// site first when ForReal is true. Subnet is used as the CN as given.
        /// </summary>
        static public bool CreateSubnet(Models.DomainInfo DomainInfo, Boolean ForReal, string SiteName, string Subnet, out string Message, out int MessageVerboseLevel)
        {
            string ActionType = "Subnet";
            string ActionItem = Subnet + " in site " + SiteName;
            try
            {
                // Existence is checked in both modes, so a dry run still reports "already exists"
                // at level 2 for a subnet that is already there.
                if (!DirectoryEntryExists(DomainInfo, @"LDAP://" + DomainInfo.FQDN + "/CN=" + Subnet + ",CN=Subnets,CN=Sites,CN=Configuration," + DomainInfo.DN))
                {
                    if (ForReal)
                    {
                        // CreateSite writes its message and level into the same out parameters,
                        // and the lines below overwrite them. Its result is not checked, so the
                        // subnet is attempted even if the site step failed. In a dry run
                        // CreateSite is not called at all.
                        CreateSite(DomainInfo, ForReal, SiteName, out Message, out MessageVerboseLevel);
                        DirectoryEntry subnets = new DirectoryEntry(@"LDAP://" + DomainInfo.FQDN + "/CN=Subnets,CN=Sites,CN=Configuration," + DomainInfo.DN, DomainInfo.NetBIOS + "\\" + DomainInfo.UserName, DomainInfo.Password);
                        DirectoryEntry subnet = subnets.Children.Add("CN=" + Subnet, "subnet");
                        // siteObject holds the site's DN, for example
                        // "CN=Main,CN=Sites,CN=Configuration,DC=corp,DC=local" for site Main in
                        // DC=corp,DC=local.
                        subnet.Properties["siteObject"].Add("CN=" + SiteName + ",CN=Sites,CN=Configuration," + DomainInfo.DN);
                        subnet.CommitChanges();
                        Message = ActionType + " " + ActionItem + " was created successfully";
                        MessageVerboseLevel = 0;
                        return true;
                    }
                    else
                    {
                        Message = ActionType + " " + ActionItem + " was created successfully (Not Real)";
                        MessageVerboseLevel = 0;
                        return true;
                    }
                }
                else
                {
                    Message = ActionType + " " + ActionItem + " already exists";
                    MessageVerboseLevel = 2;
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Line breaks are removed from the provider's error text so the message stays on
                // one line; the other methods that report this way do the same.
                Message = ActionType + " " + ActionItem + " was not created. Error [" + ex.Message.Replace(Environment.NewLine, "") + "]";
                MessageVerboseLevel = 1;
                return false;
            }
        }
        /// <summary>
        /// Creates a site object under CN=Sites,CN=Configuration,&lt;DomainInfo.DN&gt;, together
        /// with a Servers container and an NTDS Site Settings object inside it.
        /// </summary>
        static public bool CreateSite(Models.DomainInfo DomainInfo, Boolean ForReal, string SiteName, out string Message, out int MessageVerboseLevel)
        {
            string ActionType = "Site";
            string ActionItem = SiteName;
            try
            {
                if (!DirectoryEntryExists(DomainInfo, @"LDAP://" + DomainInfo.FQDN + "/CN=" + SiteName + ",CN=Sites,CN=Configuration," + DomainInfo.DN))
                {
                    if (ForReal) {
                        DirectoryEntry domain = new DirectoryEntry(@"LDAP://" + DomainInfo.FQDN + "/CN=Sites,CN=Configuration," + DomainInfo.DN, DomainInfo.NetBIOS + "\\" + DomainInfo.UserName, DomainInfo.Password);
                        DirectoryEntry Site = domain.Children.Add("CN=" + SiteName, "site");
                        // The site is committed before its children are added, because the two
                        // child objects need the site to exist as their parent; each child is then
                        // committed in turn. If a child fails, the site stays created and the
                        // method returns false with the error.
                        Site.CommitChanges();
                        DirectoryEntry serversContainerEntry = Site.Children.Add("CN=Servers", "serversContainer");
                        serversContainerEntry.CommitChanges();
                        DirectoryEntry ntDSSiteSettingsEntry = Site.Children.Add("CN=NTDS Site Settings", "nTDSSiteSettings");
                        ntDSSiteSettingsEntry.CommitChanges();
                        Message = ActionType + " " + ActionItem + " was created successfully";
                        MessageVerboseLevel = 0;
                        return true;
                    }
                    else
                    {
                        Message = ActionType + " " + ActionItem + " was created successfully (Not Real)";
                        MessageVerboseLevel = 0;
                        return true;
                    }
                }
                else
                {
                    Message = ActionType + " " + ActionItem + " already exists";
                    MessageVerboseLevel = 2;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Message = ActionType + " " + ActionItem + " was not created. Error [" + ex.Message.Replace(Environment.NewLine, "") + "]";
                MessageVerboseLevel = 1;
                return false;
            }
        }
        /// <summary>
        /// Treats a path as existing when an entry bound to it with DomainInfo's credentials can
        /// return its Guid; reading Guid is what forces the bind. Any exception gives false, so bad
        /// credentials, an unreachable server and a missing object all read as "does not exist".
        /// </summary>
        static public bool DirectoryEntryExists(Models.DomainInfo DomainInfo, string Path)
        {
            try
            {
                DirectoryEntry entry = new DirectoryEntry(Path, DomainInfo.NetBIOS + "\\" + DomainInfo.UserName, DomainInfo.Password);
                string guid = entry.Guid.ToString();
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Ensures that an OU path exists, creating each missing level from the top down. Path is a
        /// full LDAP path. ActionItem keeps it as given, because Path is rewritten below.
        /// </summary>
        static public bool CreateOU(Models.DomainInfo DomainInfo, Boolean ForReal, string Path, out string message, out int messageVerboseLevel)
        {
            string ActionType = "Organizational Unit";
            string ActionItem = Path;
            try
            {
                if (!DirectoryEntryExists(DomainInfo, Path))
                {
                    //Build missing OU path
                    Path = Path.Substring(Path.IndexOf("OU=") + 3);
                    Path = Strings.ReplaceInsensitive(Path.Substring(0, Path.IndexOf(@",DC=", StringComparison.OrdinalIgnoreCase)), @",OU=", @"|");
                    string[] SplitString = Path.Split('|');
                    Array.Reverse(SplitString);
                    // The DC part of Path is dropped, and the levels are rebuilt under
                    // DomainInfo.DN: first "OU=IT,DC=corp,DC=local", then
                    // "OU=Laptops,OU=IT,DC=corp,DC=local". Each level is created under the one
                    // before it if missing.
                    string ExtendedPath = DomainInfo.DN;
                    foreach (string part in SplitString)
                    {
                        string tempExtendedPath = @"OU=" + part + @"," + ExtendedPath;
                        //Build if missing
                        if (!DirectoryEntryExists(DomainInfo, @"LDAP://" + DomainInfo.FQDN + @"/" + tempExtendedPath))
                        {
                            if (ForReal)
                            {
                                DirectoryEntry deDomain = new DirectoryEntry(@"LDAP://" + DomainInfo.FQDN + @"/" + ExtendedPath, DomainInfo.NetBIOS + "\\" + DomainInfo.UserName, DomainInfo.Password);
                                DirectoryEntry OU = deDomain.Children.Add("OU=" + part, "OrganizationalUnit");
                                OU.CommitChanges();
                            }
                        }
                        // ExtendedPath moves down one level whether or not the OU was created, so
                        // a dry run walks the whole path even past missing levels.
                        ExtendedPath = tempExtendedPath;
                    }
                    if (ForReal)
                    {
                        // The final check rebinds the leaf OU, so success is reported only when
                        // the full path resolves after the loop.
                        if (DirectoryEntryExists(DomainInfo, @"LDAP://" + DomainInfo.FQDN + @"/" + ExtendedPath))
                        {
                            message = ActionType + " " + ActionItem + " was created successfully";
                            messageVerboseLevel = 0;
                            return true;
                        }
                        else
                        {
                            message = ActionType + " " + ActionItem + " was not created. Error occurred";
                            messageVerboseLevel = 1;
                            return false;
                        }
                    }
                    else
                    {
                        message = ActionType + " " + ActionItem + " was created successfully (Not Real)";
                        messageVerboseLevel = 0;
                        return true;
                    }
                }
                else
                {
                    message = ActionType + " " + ActionItem + " already exists";
                    messageVerboseLevel = 2;
                    return true;
                }
            }
            catch (Exception ex)
            {
                message = ActionType + " " + ActionItem + " was not created. Error [" + ex.Message.Replace(Environment.NewLine, "") + "]";
                messageVerboseLevel = 1;
                return false;
            }
        }
        /// <summary>
        /// Finds a computer by sAMAccountName or name and moves it under newParent. Computer
        /// sAMAccountNames end in "$", so a plain name such as "PC01" matches through name.
        /// </summary>
        static public bool MoveComputer(Models.DomainInfo DomainInfo, Boolean ForReal, string computerName, string newParent, out string message, out int messageVerboseLevel)
        {
            string ActionType = "Computer";
            string ActionItem = computerName;
            try
            {
                DirectoryEntry root = new DirectoryEntry("LDAP://" + DomainInfo.FQDN + "/" + DomainInfo.DN, DomainInfo.NetBIOS + "\\" + DomainInfo.UserName, DomainInfo.Password);
                DirectorySearcher search = new DirectorySearcher(root);
                string filterComputerName = EscapeLdapFilterValue(computerName);
                search.Filter = "(&(objectClass=computer)(|(SAMAccountName=" + filterComputerName + ")(name=" + filterComputerName + ")))";
                SearchResult result = search.FindOne();
                if (result != null)
                {
                    DirectoryEntry objUser = result.GetDirectoryEntry();
                    string currentParent = objUser.Parent.Path;
                    // Both sides are full ADsPaths compared as exact strings, so the same location
                    // written in another form, such as a different server part or case, is not
                    // recognised as the current one.
                    if (currentParent != newParent)
                    {
                        try
                        {
                            // A dry run reports success without binding newParent, so a wrong
                            // target only shows up when ForReal is true.
                            if (ForReal)
                            {
                                DirectoryEntry objParent = new DirectoryEntry(newParent, DomainInfo.NetBIOS + "\\" + DomainInfo.UserName, DomainInfo.Password);
                                objUser.MoveTo(objParent);
                                objUser.CommitChanges();
                                message = ActionType + " " + ActionItem + " was moved successfully" + "\t" + currentParent + "\t" + newParent;
                                messageVerboseLevel = 0;
                                return true;
                            }
                            else
                            {
                                message = ActionType + " " + ActionItem + " was moved successfully (No Commit)" + "\t" + currentParent + "\t" + newParent;
                                messageVerboseLevel = 0;
                                return true;
                            }
                        }
                        catch (Exception ex)
                        {
                            message = ActionType + " " + ActionItem + " was not moved. Error [" + ex.Message.Replace(Environment.NewLine, "") + "]" + "\t" + currentParent + "\t" + newParent;
                            messageVerboseLevel = 1;
                            return false;
                        }
                    }
                    else
                    {
                        message = ActionType + " " + ActionItem + " was not moved. Already in correct location" + "\t" + currentParent + "\t" + newParent;
                        messageVerboseLevel = 2;
                        return true;
                    }
                }
                else
                {
                    // Not found returns false at level 2, which lets callers tell it apart from an
                    // error at level 1.
                    message = ActionType + " " + ActionItem + " was not found";
                    messageVerboseLevel = 2;
                    return false;
                }
            }
            catch (Exception ex)
            {
                message = ActionType + " " + ActionItem + " was not moved. Error [" + ex.Message.Replace(Environment.NewLine, "") + "]" + "\t" + "Unknown" + "\t" + newParent;
                messageVerboseLevel = 1;
                return false;
            }
        }
        /// <summary>
        /// Performs the same move as MoveComputer, for user objects. userName is matched against
        /// sAMAccountName, givenName, name or sn, and FindOne takes the first hit, so a shared
        /// given name or surname moves whichever match the server returns first. Computer objects
        /// also carry objectClass user, so they can match too.
        /// </summary>
        static public bool MoveUser(Models.DomainInfo DomainInfo, Boolean ForReal, string userName, string newParent, out string message, out int messageVerboseLevel)
        {
            string ActionType = "User";
            string ActionItem = userName;
            try
            {
                DirectoryEntry root = new DirectoryEntry("LDAP://" + DomainInfo.FQDN + "/" + DomainInfo.DN, DomainInfo.NetBIOS + "\\" + DomainInfo.UserName, DomainInfo.Password);
                DirectorySearcher search = new DirectorySearcher(root);
                string filterUserName = EscapeLdapFilterValue(userName);
                search.Filter = "(&(objectClass=user)(|(SAMAccountName=" + filterUserName + ")(givenName=" + filterUserName + ")(name=" + filterUserName + ")(SN=" + filterUserName + ")))";
                SearchResult result = search.FindOne();
                if (result != null)
                {
                    //Get user Parent
                    DirectoryEntry objUser = result.GetDirectoryEntry();
                    string currentParent = objUser.Parent.Path;
                    if (currentParent != newParent)
                    {
                        try
                        {
                            if (ForReal)
                            {
                                DirectoryEntry objParent = new DirectoryEntry(newParent, DomainInfo.NetBIOS + "\\" + DomainInfo.UserName, DomainInfo.Password);
                                objUser.MoveTo(objParent);
                                objUser.CommitChanges();
                                message = ActionType + " " + ActionItem + " was moved successfully" + "\t" + currentParent + "\t" + newParent;
                                messageVerboseLevel = 0;
                                return true;
                            }
                            else
                            {
                                message = ActionType + " " + ActionItem + " was moved successfully (No Commit)" + "\t" + currentParent + "\t" + newParent;
                                messageVerboseLevel = 0;
                                return true;
                            }
                        }
                        catch (Exception ex)
                        {
                            message = ActionType + " " + ActionItem + " was not moved. Error [" + ex.Message.Replace(Environment.NewLine, "") + "]" + "\t" + currentParent + "\t" + newParent;
                            messageVerboseLevel = 1;
                            return false;
                        }
                    }
                    else
                    {
                        message = ActionType + " " + ActionItem + " was not moved. Already in correct location" + "\t" + currentParent + "\t" + newParent;
                        messageVerboseLevel = 2;
                        return true;
                    }
                }
                else
                {
                    message = ActionType + " " + ActionItem + " was not found";
                    messageVerboseLevel = 2;
                    return false;
                }
            }
            catch (Exception ex)
            {
                message = ActionType + " " + ActionItem + " was not moved. Error [" + ex.Message.Replace(Environment.NewLine, "") + "]" + "\t" + "Unknown" + "\t" + newParent;
                messageVerboseLevel = 1;
                return false;
            }
        }
        /// <summary>
        /// Sets the disable bit in the userAccountControl of the first user that the four-attribute
        /// filter finds. A dry run only confirms that the user was found.
        /// </summary>
        static public bool DisableUser(Models.DomainInfo DomainInfo, Boolean ForReal, string userName, out string message, out int messageVerboseLevel)
        {
            string ActionType = "User";
            string ActionItem = userName;
            try
            {
                DirectoryEntry root = new DirectoryEntry("LDAP://" + DomainInfo.FQDN + "/" + DomainInfo.DN, DomainInfo.NetBIOS + "\\" + DomainInfo.UserName, DomainInfo.Password);
                DirectorySearcher search = new DirectorySearcher(root);
                search.PageSize = 1000;
                search.PropertiesToLoad.Add("cn");
                search.PropertiesToLoad.Add("distinguishedName");
                search.PropertiesToLoad.Add("operatingSystem");
                search.PropertiesToLoad.Add("dNSHostName");
                search.PropertiesToLoad.Add("createTimeStamp");
                search.PropertiesToLoad.Add("objectSid");
                search.PropertiesToLoad.Add("description");
                string filterUserName = EscapeLdapFilterValue(userName);
                search.Filter = "(&(objectClass=user)(|(SAMAccountName=" + filterUserName + ")(givenName=" + filterUserName + ")(name=" + filterUserName + ")(SN=" + filterUserName + ")))";
                SearchResult result = search.FindOne();
                if (result != null)
                {
                    DirectoryEntry objUser = result.GetDirectoryEntry();
                    try
                    {
                        if (ForReal)
                        {
                            // The value is read from the bound entry as an int and the bit is
                            // OR-ed in, so an account that is already disabled is written back
                            // unchanged and still reported as success.
                            int userAccountControl = (int)objUser.Properties["userAccountControl"][0];
                            objUser.Properties["userAccountControl"][0] = userAccountControl | (int)ADS_UF_ACCOUNTDISABLE;
                            objUser.CommitChanges();
                            message = ActionType + " " + ActionItem + " was disable successfully";
                            messageVerboseLevel = 0;
                            return true;
                        }
                        else
                        {
                            message = ActionType + " " + ActionItem + " was disable successfully (No Commit)";
                            messageVerboseLevel = 0;
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        message = ActionType + " " + ActionItem + " was not disable. Error [" + ex.Message.Replace(Environment.NewLine, "") + "]";
                        messageVerboseLevel = 1;
                        return false;
                    }
                }
                else
                {
                    message = ActionType + " " + ActionItem + " was not found";
                    messageVerboseLevel = 2;
                    return false;
                }
            }
            catch (Exception ex)
            {
                message = ActionType + " " + ActionItem + " was not disable. Error [" + ex.Message.Replace(Environment.NewLine, "") + "]" + "\t" + "Unknown";
                messageVerboseLevel = 1;
                return false;
            }
        }
        /// <summary>
        /// Writes a user's photo from an image file into jpegPhoto at 200×200 and thumbnailPhoto at
        /// 96×96, sized by Imaging.SizeImage with scaleMode and padding. Without shouldOverWrite,
        /// an attribute that already has a value is left alone. The two out flags report each
        /// attribute separately; a failure in one does not stop the other, and both go out in one
        /// CommitChanges. Errors are logged through Logging.LogEvents rather than returned.
        /// </summary>
        static public bool SetADImage(Models.DomainInfo DomainInfo, string UserAccount, string FileName, Boolean shouldOverWrite, Boolean verbose, string scaleMode, int padding, out Boolean jpegPhotoUpdated, out Boolean thumbnailPhotoUpdated)
        {
            jpegPhotoUpdated = false;
            thumbnailPhotoUpdated = false;
            try
            {
                bool setjpegPhoto = true;
                bool setthumbnailPhoto = true;
                if (setjpegPhoto || setthumbnailPhoto)
                {
                    DirectoryEntry dirEntry = new DirectoryEntry(String.Format("LDAP://{0}/{1}", DomainInfo.FQDN, DomainInfo.DN), string.Format(@"{0}\{1}", DomainInfo.NetBIOS, DomainInfo.UserName), DomainInfo.Password);
                    // Reading NativeObject forces the bind, so wrong credentials or an unreachable
                    // server throw here and land in the logging catch.
                    object dirObject = dirEntry.NativeObject;
                    DirectorySearcher dirSearcher = new DirectorySearcher(dirEntry);
                    dirSearcher.Filter = string.Format(
                    "(&(objectCategory=person)(objectClass=user)(SAMAccountname={0}))",
                    EscapeLdapFilterValue(UserAccount)
                    );
                    // For a user that is not found, FindOne returns null and GetDirectoryEntry
                    // throws a NullReferenceException, which the catch reports as "was not found"
                    // by matching its message text.
                    SearchResult searchResult = dirSearcher.FindOne();
                    using (DirectoryEntry incomingUser = searchResult.GetDirectoryEntry())
                    {
                        if (setjpegPhoto)
                        {
                            try
                            {
                                if (shouldOverWrite || incomingUser.Properties["jpegPhoto"].Value == null)
                                {
                                    byte[] newJPEGPhoto = Imaging.ImageToByte(Imaging.SizeImage(FileName, scaleMode, 200, 200, padding));
                                    // The old values are cleared before the new bytes are inserted
                                    // at index 0, so the attribute ends up holding exactly one
                                    // photo.
                                    incomingUser.Properties["jpegPhoto"].Clear();
                                    incomingUser.Properties["jpegPhoto"].Insert(0, newJPEGPhoto);
                                    jpegPhotoUpdated = true;
                                }
                                else
                                {
                                    jpegPhotoUpdated = false;
                                }
                            }
                            catch
                            {
                                jpegPhotoUpdated = false;
                            }
                        }
                        if (setthumbnailPhoto)
                        {
                            try
                            {
                                if (shouldOverWrite || incomingUser.Properties["thumbnailPhoto"].Value == null)
                                {
                                    byte[] newThumbnailPhoto = Imaging.ImageToByte(Imaging.SizeImage(FileName, scaleMode, 96, 96, padding));
                                    incomingUser.Properties["thumbnailPhoto"].Clear();
                                    incomingUser.Properties["thumbnailPhoto"].Insert(0, newThumbnailPhoto);
                                    thumbnailPhotoUpdated = true;
                                }
                                else
                                {
                                    thumbnailPhotoUpdated = false;
                                }
                            }
                            catch
                            {
                                thumbnailPhotoUpdated = false;
                            }
                        }
                        // Everything staged above is written in this one commit. If the commit
                        // throws, the method returns false, but a flag already set to true stays
                        // true although nothing was saved.
                        incomingUser.CommitChanges();
                    }
                }
                else
                {
                    if (verbose)
                    {
                        Logging.LogEvents("Informational", "SetImage", string.Format("User '{0}' does not need updating", UserAccount), "");
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Known errors are recognised by their exact English message with line breaks
                // removed, and each maps to a hint about which DomainInfo field or permission to
                // check.
                if (ex.Message.Replace("\r\n", "") == "Object reference not set to an instance of an object.")
                {
                    Logging.LogEvents("Warning", "SetImage", string.Format("User '{0}' was not found.", UserAccount), "");
                }
                else if (ex.Message.Replace("\r\n", "") == "Object reference not set to an instance of an object.")
                {
                    Logging.LogEvents("Error", "Configuration", string.Format("{0} Please check domain NetBIOS name.", ex.Message.Replace("\r\n", "")), "");
                }
                else if (ex.Message.Replace("\r\n", "") == "The username or password is incorrect.")
                {
                    Logging.LogEvents("Error", "Configuration", string.Format("{0} Please check username, password and domain NetBIOS name.", ex.Message.Replace("\r\n", "")), "");
                }
                else if (ex.Message.Replace("\r\n", "") == "A referral was returned from the server.")
                {
                    Logging.LogEvents("Error", "Configuration", string.Format("{0} Please check domain DN.", ex.Message.Replace("\r\n", "")), "");
                }
                else if (ex.Message.Replace("\r\n", "") == "The server is not operational.")
                {
                    Logging.LogEvents("Error", "Configuration", string.Format("{0} Please check domain FQDN and DNS resolution.", ex.Message.Replace("\r\n", "")), "");
                }
                else if (ex.Message.Replace("\r\n", "") == "Access is denied.")
                {
                    Logging.LogEvents("Warning", "Configuration", string.Format("{0} Please check permissions to jpegPhoto and thumbnailPhoto on {1}.", ex.Message.Replace("\r\n", ""), UserAccount), "");
                }
                else
                {
                    Logging.LogEvents("Error", "Configuration", string.Format("{0} Please check {1}", ex.Message.Replace("\r\n", ""), UserAccount), "");
                }
                return false;
            }
        }
        /// <summary>
        /// Returns the domain's computers keyed by cn, each value being
        /// "dNSHostName|parentPath|ADsPath|description" with "" for missing parts. Computers whose
        /// operatingSystem is set and does not contain "server" in any case are kept regardless of
        /// IncludeServers; servers and computers with an empty operatingSystem need IncludeServers.
        /// Any exception, including a second computer with the same cn, discards the work and
        /// returns null.
        /// </summary>
        static public Dictionary<string, string> GetComputers(Models.DomainInfo DomainInfo, bool IncludeServers)
        {
            Dictionary<string, string> Computers = new Dictionary<string, string>();
            try
            {
                using (DirectoryEntry rootEntry = new DirectoryEntry("LDAP://" + DomainInfo.FQDN, DomainInfo.NetBIOS + "\\" + DomainInfo.UserName, DomainInfo.Password))
                {
                    using (DirectorySearcher search = new DirectorySearcher(rootEntry))
                    {
                        search.PageSize = 1000;
                        search.PropertiesToLoad.Add("cn");
                        search.PropertiesToLoad.Add("distinguishedName");
                        search.PropertiesToLoad.Add("operatingSystem");
                        search.PropertiesToLoad.Add("dNSHostName");
                        search.PropertiesToLoad.Add("createTimeStamp");
                        search.PropertiesToLoad.Add("objectSid");
                        search.PropertiesToLoad.Add("description");
                        search.Filter = "(objectClass=computer)";
                        // The server sorts the results by cn, so the dictionary fills in ascending
                        // name order.
                        search.Sort.Direction = SortDirection.Ascending;
                        search.Sort.PropertyName = "cn";
                        SearchResultCollection results = search.FindAll();
                        foreach (SearchResult searchResult in results)
                        {
                            string distinguishedName = "";
                            string operatingSystem = "";
                            string cn = "";
                            string dNSHostName = "";
                            string ADsPath = "";
                            string Parent = "";
                            string description = "";

                            // cn and distinguishedName are indexed at [0] without a count check,
                            // so a result missing either would throw and make the method return
                            // null; operatingSystem and dNSHostName are guarded by Count.
                            if (!string.IsNullOrEmpty(searchResult.Properties["distinguishedName"][0].ToString()))
                            {
                                distinguishedName = searchResult.Properties["distinguishedName"][0].ToString();
                            }
                            if (searchResult.Properties["operatingSystem"].Count > 0)
                            {
                                operatingSystem = searchResult.Properties["operatingSystem"][0].ToString();
                            }
                            if (!string.IsNullOrEmpty(searchResult.Properties["cn"][0].ToString()))
                            {
                                cn = searchResult.Properties["cn"][0].ToString();
                            }
                            if (searchResult.Properties["dNSHostName"].Count > 0)
                            {
                                dNSHostName = searchResult.Properties["dNSHostName"][0].ToString();
                            }
                            // ADsPath is not in PropertiesToLoad, but the searcher returns it with
                            // every result anyway.
                            if (!string.IsNullOrEmpty(searchResult.Properties["ADsPath"][0].ToString()))
                            {
                                ADsPath = searchResult.Properties["ADsPath"][0].ToString();
                            }
                            try
                            {
                                if (!string.IsNullOrEmpty(searchResult.Properties["description"][0].ToString()))
                                {
                                    description = searchResult.Properties["description"][0].ToString();
                                }
                            }
                            catch
                            {
                                description = "";
                            }

                            DirectoryEntry computer = searchResult.GetDirectoryEntry();
                            DirectoryEntry parent = computer.Parent;
                            if (!string.IsNullOrEmpty(parent.Path))
                            {
                                Parent = parent.Path;
                            }

                            // "Windows 10 Enterprise" contains no "server" and is added either
                            // way, while "Windows Server 2022 Standard" and an empty value are
                            // added only when IncludeServers is true.
                            if (operatingSystem.Trim() != "" && operatingSystem.ToLower().IndexOf("server") == -1)
                            {
                                Computers.Add(cn, dNSHostName + "|" + Parent + "|" + ADsPath + "|" + description);
                            }
                            else
                            {
                                if (IncludeServers)
                                {
                                    Computers.Add(cn, dNSHostName + "|" + Parent + "|" + ADsPath + "|" + description);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                Computers = null;
            }
            return Computers;
        }
        /// <summary>
        /// Returns the members listed in the member attribute of the group with CN GroupName, keyed
        /// by each member's Key value. Each value holds one string per entry of PropertiesToLoad,
        /// in the same order. Nested groups are not expanded. A group that is not found gives an
        /// empty dictionary, and an exception outside the per-member handling gives null.
        /// </summary>
        static public Dictionary<string, List<string>> GetGroupMembers(Models.DomainInfo DomainInfo, string GroupName, string Key, List<string> PropertiesToLoad)
        {
            Dictionary<string, List<string>> Members = new Dictionary<string, List<string>>();
            try
            {
                using (DirectoryEntry rootEntry = new DirectoryEntry("LDAP://" + DomainInfo.FQDN, DomainInfo.NetBIOS + "\\" + DomainInfo.UserName, DomainInfo.Password))
                {
                    using (DirectorySearcher search = new DirectorySearcher(rootEntry))
                    {
                        search.Filter = $"(&(objectCategory=group)(CN={EscapeLdapFilterValue(GroupName)}))";
                        search.PropertiesToLoad.Add("memberOf");
                        search.PropertiesToLoad.Add("member");
                        search.PropertiesToLoad.Add("name");
                        search.PropertiesToLoad.Add("sAMAccountName");
                        search.PropertiesToLoad.Add("distinguishedName");
                        // Key is loaded along with the caller's properties so that it can be read
                        // from each member's result.
                        search.PropertiesToLoad.Add(Key);
                        foreach (string property in PropertiesToLoad)
                        {
                            search.PropertiesToLoad.Add(property);
                        }
                        SearchResult searchResult = search.FindOne();

                        //Member attribute will have the list of users for the above group and deduct the users from the Active Directory
                        if (searchResult != null)
                        {
                            foreach (string Member in searchResult.Properties["member"])
                            {
                                using (DirectorySearcher search2 = new DirectorySearcher(rootEntry))
                                {
                                    search.Filter = $"(&(objectCategory=*)(distinguishedName={EscapeLdapFilterValue(Member)}))";
                                    search.PropertiesToLoad.Add("memberOf");
                                    search.PropertiesToLoad.Add("member");
                                    search.PropertiesToLoad.Add("name");
                                    search.PropertiesToLoad.Add("sAMAccountName");
                                    search.PropertiesToLoad.Add("distinguishedName");
                                    search.PropertiesToLoad.Add(Key);
                                    foreach (string property in PropertiesToLoad)
                                    {
                                        search.PropertiesToLoad.Add(property);
                                    }

                                    SearchResult searchResult2 = search.FindOne();

                                    //Need to ENSURE group hasn't already been read. Groups duplicate events from Active Directory because of parent groups
                                    try
                                    {
                                        // A member that lacks the Key attribute makes this index
                                        // throw, and the empty catch drops it silently, as it does
                                        // any other error while that member is read.
                                        if (!Members.ContainsKey(searchResult2.Properties[Key][0].ToString()))
                                        {
                                            List<string> mprops = new List<string>();
                                            foreach (string Property in PropertiesToLoad)
                                            {
                                                if (!searchResult2.Properties.Contains(Property))
                                                {
                                                    // A member without this property gets "" in its place.
                                                    mprops.Add("");
                                                }
                                                else if (long.TryParse(searchResult2.Properties[Property][0].ToString(), out long ldate))
                                                {
                                                    // Any value that parses as a whole number is treated
                                                    // as a Windows file time (100-nanosecond ticks since
                                                    // 1601 UTC) and turned into a date string in the
                                                    // current culture. A small count such as "5"
                                                    // therefore becomes a date on 1 January 1601, and a
                                                    // negative or too large value makes FromFileTimeUtc
                                                    // throw, which drops the whole member.
                                                    if (DateTime.TryParse(DateTime.FromFileTimeUtc(ldate).ToString(), out DateTime tdate))
                                                    {
                                                        mprops.Add(tdate.ToString());
                                                    }
                                                    else
                                                    {
                                                        mprops.Add(searchResult2.Properties[Property][0].ToString());
                                                    }
                                                }
                                                else
                                                {
                                                    mprops.Add(searchResult2.Properties[Property][0].ToString());
                                                }
                                            }

                                            Members.Add(searchResult2.Properties[Key][0].ToString(), mprops);
                                        }
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                Members = null;
            }
            return Members;
        }
        /// <summary>
        /// Gives the same shape of result as GetGroupMembers by scanning every user that has any
        /// memberOf value. It keeps users with a memberOf DN that contains GroupName as a plain,
        /// case-sensitive substring. So "Sales" also matches "CN=Sales Managers,…" and any DN with
        /// "Sales" in an OU part. Only user objects are found, not groups or computers.
        /// </summary>
        static public Dictionary<string, List<string>> ssGetGroupMembers(Models.DomainInfo DomainInfo, string GroupName, string Key, List<string> PropertiesToLoad)
        {
            Dictionary<string, List<string>> Members = new Dictionary<string, List<string>>();
            try
            {
                using (DirectoryEntry rootEntry = new DirectoryEntry("LDAP://" + DomainInfo.FQDN, DomainInfo.NetBIOS + "\\" + DomainInfo.UserName, DomainInfo.Password))
                {
                    using (DirectorySearcher search = new DirectorySearcher(rootEntry))
                    {
                        search.Filter = "(&(objectCategory=person)(objectClass=user)(memberOf=*))";
                        search.PropertiesToLoad.Add("memberOf");
                        search.PropertiesToLoad.Add("name");
                        search.PropertiesToLoad.Add("sAMAccountName");
                        search.PropertiesToLoad.Add("distinguishedName");
                        search.PropertiesToLoad.Add(Key);
                        foreach (string property in PropertiesToLoad)
                        {
                            search.PropertiesToLoad.Add(property);
                        }

                        SearchResultCollection searchResultCollection = search.FindAll();
                        foreach (SearchResult sr in searchResultCollection)
                        {
                            foreach (string memberOf in sr.Properties["memberOf"])
                            {
                                if (memberOf.Contains(GroupName))
                                {
                                    try
                                    {
                                        // A user that matches through several memberOf values is
                                        // added only once, under its Key value; the same file-time
                                        // conversion as above applies to its properties.
                                        if (!Members.ContainsKey(sr.Properties[Key][0].ToString()))
                                        {
                                            List<string> mprops = new List<string>();
                                            foreach (string Property in PropertiesToLoad)
                                            {
                                                if (!sr.Properties.Contains(Property))
                                                {
                                                    // A member without this property gets "" in its place.
                                                    mprops.Add("");
                                                }
                                                else if (long.TryParse(sr.Properties[Property][0].ToString(), out long ldate))
                                                {
                                                    if (DateTime.TryParse(DateTime.FromFileTimeUtc(ldate).ToString(), out DateTime tdate))
                                                    {
                                                        mprops.Add(tdate.ToString());
                                                    }
                                                    else
                                                    {
                                                        mprops.Add(sr.Properties[Property][0].ToString());
                                                    }
                                                }
                                                else
                                                {
                                                    mprops.Add(sr.Properties[Property][0].ToString());
                                                }
                                            }
                                            Members.Add(sr.Properties[Key][0].ToString(), mprops);
                                        }
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                Members = null;
            }
            return Members;
        }
        /// <summary>
        /// Note the inversion: true means no user matched. An error also gives false, like an
        /// existing user, but at level 1 instead of 2, and it prints the error to the console.
        /// </summary>
        static public bool UserDoesNotExist(Models.DomainInfo DomainInfo, string userName, out string message, out int messageVerboseLevel)
        {
            string ActionType = "User";
            string ActionItem = userName;
            try
            {
                DirectoryEntry root = new DirectoryEntry("LDAP://" + DomainInfo.FQDN + "/" + DomainInfo.DN, DomainInfo.NetBIOS + "\\" + DomainInfo.UserName, DomainInfo.Password);
                DirectorySearcher search = new DirectorySearcher(root);
                string filterUserName = EscapeLdapFilterValue(userName);
                search.Filter = "(&(objectClass=user)(|(SAMAccountName=" + filterUserName + ")(givenName=" + filterUserName + ")(name=" + filterUserName + ")(SN=" + filterUserName + ")))";
                SearchResult result = search.FindOne();
                if (result == null)
                {
                    message = ActionType + " " + ActionItem + " do not exist";
                    messageVerboseLevel = 2;
                    return true;
                }
                else
                {
                    message = ActionType + " " + ActionItem + " exists";
                    messageVerboseLevel = 2;
                    return false;
                }
            }
            catch (Exception ex)
            {
                message = ActionType + " " + ActionItem + " search failed. Error [" + ex.Message.Replace(Environment.NewLine, "") + "]" + "\t" + "Unknown" + "\t";
                messageVerboseLevel = 1;
                Console.WriteLine(ex.Message);
                return false;
            }
        }
        static public string ConvertFQDNToPath(string FQDN)
        {
            string Path = "";
            foreach (string Part in FQDN.Split('.'))
            {
                if (Path.Length > 0)
                {
                    Path = Path + ",DC=" + Part;
                }
                else
                {
                    Path = "LDAP://" + FQDN + "/DC=" + Part;
                }
            }
            return Path;
        }
        /// <summary>
        /// True when the entry lies under any DN in DNs, or is a direct member of a group listed
        /// there. Case is ignored, and empty strings in DNs are ignored. Example:
        /// "CN=PC01,OU=IT,DC=corp,DC=local" matches "OU=IT,DC=corp,DC=local" by suffix, while a
        /// memberOf value must equal a listed DN apart from case.
        /// </summary>
        static public bool EntryInDN(DirectoryEntry DirectoryEntry, List<string> DNs)
        {
            string DN = "";
            if (!string.IsNullOrEmpty(DirectoryEntry.Properties["distinguishedName"][0].ToString()))
            {
                DN = DirectoryEntry.Properties["distinguishedName"][0].ToString();
            }

            foreach (string containerDN in DNs)
            {
                // This is a suffix match, so a domain DN such as "DC=corp,DC=local" in the list
                // matches every entry in that domain.
                if (DN.ToLower().EndsWith(containerDN.ToLower()) && containerDN != "") { return true; }
            }
            PropertyValueCollection memberOf = DirectoryEntry.Properties["memberOf"];
            foreach (string groupDN in memberOf)
            {
                foreach (string containerDN in DNs)
                {
                    if (groupDN.ToLower() == containerDN.ToLower() && containerDN != "") { return true; }
                }
            }
            return false;
        }
        /// <summary>
        /// Adds a DN to a group's member values and commits. True only when the DN was newly added;
        /// an existing member or any exception gives false, so callers cannot tell those two apart.
        /// Group is closed only after a successful add.
        /// </summary>
        static public bool AddToGroup(DirectoryEntry Group, string UserOrComputerDN)
        {
            try
            {
                if (!Group.Properties["member"].Contains(UserOrComputerDN))
                {
                    Group.Properties["member"].Add(UserOrComputerDN);
                    Group.CommitChanges();
                    Group.Close();
                    return true;
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Finds a user with the four-attribute filter, then binds to the DN in its manager
        /// attribute and returns that manager's sAMAccountName. A user without a manager makes the
        /// [0] index throw, giving false at level 1 with UserManagerName still "Unknown".
        /// </summary>
        static public bool GeUserManagerName(Models.DomainInfo DomainInfo, string UserName, out string UserManagerName, out string Message, out int MessageVerboseLevel)
        {
            string ActionType = "User";
            string ActionItem = UserName;
            UserManagerName = "Unknown";
            try
            {
                DirectoryEntry root = new DirectoryEntry("LDAP://" + DomainInfo.FQDN + "/" + DomainInfo.DN, DomainInfo.NetBIOS + "\\" + DomainInfo.UserName, DomainInfo.Password);
                DirectorySearcher search = new DirectorySearcher(root);
                search.PageSize = 1000;
                search.PropertiesToLoad.Add("cn");
                search.PropertiesToLoad.Add("distinguishedName");
                search.PropertiesToLoad.Add("operatingSystem");
                search.PropertiesToLoad.Add("dNSHostName");
                search.PropertiesToLoad.Add("createTimeStamp");
                search.PropertiesToLoad.Add("objectSid");
                search.PropertiesToLoad.Add("description");
                search.PropertiesToLoad.Add("manager");
                string filterUserName = EscapeLdapFilterValue(UserName);
                search.Filter = "(&(objectClass=user)(|(SAMAccountName=" + filterUserName + ")(givenName=" + filterUserName + ")(name=" + filterUserName + ")(SN=" + filterUserName + ")))";
                SearchResult result = search.FindOne();
                if (result != null)
                {
                    DirectoryEntry objUser = result.GetDirectoryEntry();
                    try
                    {
                        string ManagerDN = objUser.Properties["manager"][0].ToString();
                        DirectoryEntry objManager = new DirectoryEntry("LDAP://" + DomainInfo.FQDN + "/" + ManagerDN, DomainInfo.NetBIOS + "\\" + DomainInfo.UserName, DomainInfo.Password);
                        UserManagerName = objManager.Properties["sAMAccountName"].Value.ToString();
                        Message = ActionType + " " + ActionItem + " manager was retrieved successfully";
                        MessageVerboseLevel = 0;
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Message = ActionType + " " + ActionItem + " manager was not retrieved successfully. Error [" + ex.Message.Replace(Environment.NewLine, "") + "]";
                        MessageVerboseLevel = 1;
                        return false;
                    }
                }
                else
                {
                    Message = ActionType + " " + ActionItem + " was not found";
                    MessageVerboseLevel = 2;
                    return false;
                }
            }
            catch (Exception ex)
            {
                Message = ActionType + " " + ActionItem + " manager was not retrieved successfully. Error [" + ex.Message.Replace(Environment.NewLine, "") + "]" + "\t" + "Unknown";
                MessageVerboseLevel = 1;
                return false;
            }
        }
        /// <summary>
        /// Collects the sAMAccountName of every user object into Users. A user whose read throws is
        /// skipped. If no users are found, the method returns false at level 2 with an empty list.
        /// </summary>
        static public bool GetUsers(Models.DomainInfo DomainInfo, out List<string> Users, out string Message, out int MessageVerboseLevel)
        {
            Users = new List<string>();
            try
            {
                using DirectoryEntry root = new DirectoryEntry("LDAP://" + DomainInfo.FQDN + "/" + DomainInfo.DN, DomainInfo.NetBIOS + "\\" + DomainInfo.UserName, DomainInfo.Password);
                using DirectorySearcher search = new DirectorySearcher(root);
                search.PageSize = 1000;
                search.PropertiesToLoad.Add("cn");
                search.PropertiesToLoad.Add("distinguishedName");
                search.PropertiesToLoad.Add("operatingSystem");
                search.PropertiesToLoad.Add("dNSHostName");
                search.PropertiesToLoad.Add("createTimeStamp");
                search.PropertiesToLoad.Add("objectSid");
                search.PropertiesToLoad.Add("description");
                search.PropertiesToLoad.Add("manager");
                search.Filter = "(&(objectCategory=person)(objectClass=user))";
                using SearchResultCollection searchResultCollection = search.FindAll();
                if (searchResultCollection.Count > 0)
                {
                    foreach (SearchResult searchResult in searchResultCollection)
                    {
                        try
                        {
                            DirectoryEntry objUser = searchResult.GetDirectoryEntry();
                            // The name is read from an entry bound to each result rather than from
                            // the search result, because sAMAccountName is not among the loaded
                            // properties.
                            Users.Add(objUser.Properties["sAMAccountName"].Value.ToString());
                        }
                        catch { }
                    }
                    Message = "User collection build successfully";
                    MessageVerboseLevel = 0;
                    return true;
                }
                else
                {
                    Message = "User collection not build successfully. No Users were found";
                    MessageVerboseLevel = 2;
                    return false;
                }
            }
            catch (Exception ex)
            {
                Message = "User collection not build successfully. Error [" + ex.Message.Replace(Environment.NewLine, "") + "]" + "\t" + "Unknown";
                MessageVerboseLevel = 1;
                return false;
            }
        }
        /// <summary>
        /// Each user gets mail and the manager's name and mail. Each missing value becomes "" on its
        /// own.
        /// </summary>
        static public bool GetUsersWithManages(Models.DomainInfo DomainInfo, out List<Models.User> UsersWithManages, out string Message, out int MessageVerboseLevel)
        {
            UsersWithManages = new List<Models.User>();
            try
            {
                DirectoryEntry root = new DirectoryEntry("LDAP://" + DomainInfo.FQDN + "/" + DomainInfo.DN, DomainInfo.NetBIOS + "\\" + DomainInfo.UserName, DomainInfo.Password);
                DirectorySearcher search = new DirectorySearcher(root);
                search.PageSize = 1000;
                search.PropertiesToLoad.Add("cn");
                search.PropertiesToLoad.Add("distinguishedName");
                search.PropertiesToLoad.Add("operatingSystem");
                search.PropertiesToLoad.Add("dNSHostName");
                search.PropertiesToLoad.Add("createTimeStamp");
                search.PropertiesToLoad.Add("objectSid");
                search.PropertiesToLoad.Add("description");
                search.PropertiesToLoad.Add("manager");
                search.PropertiesToLoad.Add("mail");
                search.Filter = "(&(objectCategory=person)(objectClass=user))";
                SearchResultCollection searchResultCollection = search.FindAll();
                if (searchResultCollection.Count > 0)
                {
                    foreach (SearchResult searchResult in searchResultCollection)
                    {
                        try
                        {
                            DirectoryEntry objUser = searchResult.GetDirectoryEntry();
                            // If sAMAccountName cannot be read, the outer catch skips the whole
                            // user; every other field has its own fallback.
                            string UserName = objUser.Properties["sAMAccountName"].Value.ToString();
                            string UserEMailAddress = "";
                            try
                            {
                                UserEMailAddress = objUser.Properties["mail"].Value.ToString();
                            }
                            catch { }
                            string ManagerUserName = "";
                            string ManagerEMailAddress = "";
                            try
                            {
                                // The manager is bound by DN with the same credentials. A user
                                // without a manager throws at [0], which leaves both manager
                                // fields as "".
                                string ManagerDN = objUser.Properties["manager"][0].ToString();
                                DirectoryEntry objManager = new DirectoryEntry("LDAP://" + DomainInfo.FQDN + "/" + ManagerDN, DomainInfo.NetBIOS + "\\" + DomainInfo.UserName, DomainInfo.Password);
                                try
                                {
                                    ManagerUserName = objManager.Properties["sAMAccountName"].Value.ToString();
                                }
                                catch { }
                                try
                                {
                                    ManagerEMailAddress = objManager.Properties["mail"].Value.ToString();
                                }
                                catch { }
                            }
                            catch { }
                            Models.User User = new Models.User();
                            User.UserName = UserName;
                            User.UserEMailAddress = UserEMailAddress;
                            User.ManagerUserName = ManagerUserName;
                            User.ManagerEMailAddress = ManagerEMailAddress;
                            UsersWithManages.Add(User);
                        }
                        catch { }
                    }
                    Message = "Users with Managers build successfully";
                    MessageVerboseLevel = 0;
                    return true;
                }
                else
                {
                    Message = "Users with Managers collection not build successfully. No Users were found";
                    MessageVerboseLevel = 2;
                    return false;
                }
            }
            catch (Exception ex)
            {
                Message = "Users with Managers not build successfully. Error [" + ex.Message.Replace(Environment.NewLine, "") + "]" + "\t" + "Unknown";
                MessageVerboseLevel = 1;
                return false;
            }
        }
        /// <summary>
        /// Returns the groups that make up the user's security token, nested groups included, as
        /// GetAuthorizationGroups reports them. It binds as the current process to its own domain
        /// and does not use DomainInfo. A user that is not found gives an empty list; errors are
        /// not caught and reach the caller.
        /// </summary>
        public static List<GroupPrincipal> GetGroups(string userName)
        {
            List<GroupPrincipal> result = new List<GroupPrincipal>();

            // establish domain context
            PrincipalContext domain = new PrincipalContext(ContextType.Domain);

            // find your user
            UserPrincipal user = UserPrincipal.FindByIdentity(domain, userName);

            // if found - grab its groups
            if (user != null)
            {
                PrincipalSearchResult<Principal> groups = user.GetAuthorizationGroups();

                // iterate over all groups
                foreach (Principal p in groups)
                {
                    // make sure to add only group principals
                    if (p is GroupPrincipal)
                    {
                        result.Add((GroupPrincipal)p);
                    }
                }
            }

            return result;
        }
        /// <summary>
        /// Lists the groups named in the user's memberOf, each with its sAMAccountName and
        /// description. memberOf holds direct memberships only and leaves out the primary group, so
        /// nested groups, and usually Domain Users, are absent. Each group is bound by its DN; one
        /// that cannot be bound is skipped, a missing name gives "", and a missing description
        /// gives "No Description".
        /// </summary>
        static public bool GeUserGroups(Models.DomainInfo DomainInfo, string UserName, out List<Models.Group> UserGroups, out string Message, out int MessageVerboseLevel)
        {
            string ActionType = "User";
            string ActionItem = UserName;
            UserGroups = new List<Models.Group>();
            try
            {
                DirectoryEntry root = new DirectoryEntry("LDAP://" + DomainInfo.FQDN + "/" + DomainInfo.DN, DomainInfo.NetBIOS + "\\" + DomainInfo.UserName, DomainInfo.Password);
                DirectorySearcher search = new DirectorySearcher(root);
                search.PageSize = 1000;
                search.PropertiesToLoad.Add("cn");
                search.PropertiesToLoad.Add("distinguishedName");
                search.PropertiesToLoad.Add("operatingSystem");
                search.PropertiesToLoad.Add("dNSHostName");
                search.PropertiesToLoad.Add("createTimeStamp");
                search.PropertiesToLoad.Add("objectSid");
                search.PropertiesToLoad.Add("description");
                search.PropertiesToLoad.Add("manager");
                search.PropertiesToLoad.Add("memberOf");
                string filterUserName = EscapeLdapFilterValue(UserName);
                search.Filter = "(&(objectClass=user)(|(SAMAccountName=" + filterUserName + ")(givenName=" + filterUserName + ")(name=" + filterUserName + ")(SN=" + filterUserName + ")))";
                SearchResult result = search.FindOne();
                if (result != null)
                {
                    DirectoryEntry objUser = result.GetDirectoryEntry();
                    try
                    {
                        // memberOf is read from the search result, which has it only because it
                        // was added to PropertiesToLoad above.
                        foreach (string memberOf in result.Properties["memberOf"])
                        {
                            try
                            {
                                DirectoryEntry objMemberOf = new DirectoryEntry("LDAP://" + DomainInfo.FQDN + "/" + memberOf, DomainInfo.NetBIOS + "\\" + DomainInfo.UserName, DomainInfo.Password);
                                string GroupName = "";
                                string GroupDescription = "";
                                try
                                {
                                    GroupName = objMemberOf.Properties["sAMAccountName"][0].ToString();
                                }
                                catch { }
                                try
                                {
                                    GroupDescription = objMemberOf.Properties["Description"][0].ToString();
                                }
                                catch {
                                    GroupDescription = "No Description";
                                }
                                Models.Group Group = new Models.Group();
                                Group.GroupName = GroupName;
                                Group.GroupDescription = GroupDescription;
                                UserGroups.Add(Group);
                            }
                            catch { }
                        }
                        Message = ActionType + " " + ActionItem + " manager was retrieved successfully";
                        MessageVerboseLevel = 0;
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Message = ActionType + " " + ActionItem + " manager was not retrieved successfully. Error [" + ex.Message.Replace(Environment.NewLine, "") + "]";
                        MessageVerboseLevel = 1;
                        return false;
                    }
                }
                else
                {
                    Message = ActionType + " " + ActionItem + " was not found";
                    MessageVerboseLevel = 2;
                    return false;
                }
            }
            catch (Exception ex)
            {
                Message = ActionType + " " + ActionItem + " manager was not retrieved successfully. Error [" + ex.Message.Replace(Environment.NewLine, "") + "]" + "\t" + "Unknown";
                MessageVerboseLevel = 1;
                return false;
            }
        }
        /// <summary>
        /// Builds "&lt;givenName&gt; &lt;sn&gt; - (&lt;sAMAccountName&gt;)" for the first user the
        /// four-attribute filter finds; "First", "Last" and "flast" give "First Last - (flast)".
        /// Each missing part becomes "", so a user without givenName gives " Last - (flast)".
        /// </summary>
        static public bool GeUserIdentity(Models.DomainInfo DomainInfo, string UserName, out string UserIdentity, out string Message, out int MessageVerboseLevel)
        {
            string ActionType = "User";
            string ActionItem = UserName;
            UserIdentity = "Unknown";
            try
            {
                DirectoryEntry root = new DirectoryEntry("LDAP://" + DomainInfo.FQDN + "/" + DomainInfo.DN, DomainInfo.NetBIOS + "\\" + DomainInfo.UserName, DomainInfo.Password);
                DirectorySearcher search = new DirectorySearcher(root);
                search.PageSize = 1000;
                search.PropertiesToLoad.Add("cn");
                search.PropertiesToLoad.Add("distinguishedName");
                search.PropertiesToLoad.Add("operatingSystem");
                search.PropertiesToLoad.Add("dNSHostName");
                search.PropertiesToLoad.Add("createTimeStamp");
                search.PropertiesToLoad.Add("objectSid");
                search.PropertiesToLoad.Add("description");
                search.PropertiesToLoad.Add("manager");
                search.PropertiesToLoad.Add("description");
                search.PropertiesToLoad.Add("givenName");
                search.PropertiesToLoad.Add("sn");
                string filterUserName = EscapeLdapFilterValue(UserName);
                search.Filter = "(&(objectClass=user)(|(SAMAccountName=" + filterUserName + ")(givenName=" + filterUserName + ")(name=" + filterUserName + ")(SN=" + filterUserName + ")))";
                SearchResult result = search.FindOne();
                if (result != null)
                {
                    DirectoryEntry objUser = result.GetDirectoryEntry();
                    try
                    {
                        string SAMAccountName = "";
                        string GivenName = "";
                        string FamilyName = "";
                        try
                        {
                            SAMAccountName = objUser.Properties["sAMAccountName"][0].ToString();
                        }
                        catch { }
                        try
                        {
                            GivenName = objUser.Properties["givenName"][0].ToString();
                        }
                        catch { }
                        try
                        {
                            FamilyName = objUser.Properties["sn"][0].ToString();
                        }
                        catch { }

                        UserIdentity = string.Format("{0} {1} - ({2})", GivenName, FamilyName, SAMAccountName);
                        Message = ActionType + " " + ActionItem + " identity was retrieved successfully";
                        MessageVerboseLevel = 0;
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Message = ActionType + " " + ActionItem + " identity was not retrieved successfully. Error [" + ex.Message.Replace(Environment.NewLine, "") + "]";
                        MessageVerboseLevel = 1;
                        return false;
                    }
                }
                else
                {
                    Message = ActionType + " " + ActionItem + " was not found";
                    MessageVerboseLevel = 2;
                    return false;
                }
            }
            catch (Exception ex)
            {
                Message = ActionType + " " + ActionItem + " identity was not retrieved successfully. Error [" + ex.Message.Replace(Environment.NewLine, "") + "]" + "\t" + "Unknown";
                MessageVerboseLevel = 1;
                return false;
            }
        }

        /// <summary>
        /// Lists the members of the group whose CN is GroupName, each with its sAMAccountName and
        /// DN. A missing group, a group without members or any error gives the list found so far,
        /// so the caller's pass never throws.
        /// </summary>
        static public List<Models.GenericGroupMember> GenericGetGroupMembers(Models.DomainInfo DomainInfo, string GroupName)
        {
            List<Models.GenericGroupMember> Members = new List<Models.GenericGroupMember>();
            try
            {
                using (DirectoryEntry rootEntry = new DirectoryEntry("LDAP://" + DomainInfo.FQDN + "/" + DomainInfo.DN, DomainInfo.NetBIOS + "\\" + DomainInfo.UserName, DomainInfo.Password))
                {
                    using (DirectorySearcher search = new DirectorySearcher(rootEntry))
                    {
                        search.Filter = $"(&(objectCategory=group)(CN={EscapeLdapFilterValue(GroupName)}))";
                        search.PropertiesToLoad.Add("member");
                        search.PropertiesToLoad.Add("sAMAccountName");
                        SearchResult searchResult = search.FindOne();
                        // A group without members has no member attribute in the result, so this
                        // check skips the loop and the list stays empty.
                        if (searchResult != null && searchResult.Properties.Contains("member"))
                        {
                            // The same searcher then finds each member by its DN.
                            foreach (string Member in searchResult.Properties["member"])
                            {
                                // Changing Filter on the same searcher keeps its PropertiesToLoad,
                                // so each member search still returns sAMAccountName. A DN with no
                                // matching object is still added, with sAMAccountName left
                                // unassigned.
                                search.Filter = $"(distinguishedName={EscapeLdapFilterValue(Member)})";
                                SearchResult memberResult = search.FindOne();
                                Models.GenericGroupMember GroupMember = new Models.GenericGroupMember();
                                GroupMember.GroupName = GroupName;
                                GroupMember.DistinguishedName = Member;
                                if (memberResult != null && memberResult.Properties.Contains("sAMAccountName"))
                                {
                                    GroupMember.sAMAccountName = memberResult.Properties["sAMAccountName"][0].ToString();
                                }
                                Members.Add(GroupMember);
                            }
                        }
                    }
                }
            }
            catch { }
            return Members;
        }
        /// <summary>
        /// Takes MemberDN out of the member values of the group whose CN is GroupName. True when it
        /// was a member and the change was committed; any error before that gives false.
        /// </summary>
        static public bool GenericRemoveGroupMember(Models.DomainInfo DomainInfo, string GroupName, string MemberDN)
        {
            bool Removed = false;
            try
            {
                using (DirectoryEntry rootEntry = new DirectoryEntry("LDAP://" + DomainInfo.FQDN + "/" + DomainInfo.DN, DomainInfo.NetBIOS + "\\" + DomainInfo.UserName, DomainInfo.Password))
                {
                    using (DirectorySearcher search = new DirectorySearcher(rootEntry))
                    {
                        search.Filter = $"(&(objectCategory=group)(CN={EscapeLdapFilterValue(GroupName)}))";
                        SearchResult searchResult = search.FindOne();
                        if (searchResult != null)
                        {
                            using (DirectoryEntry Group = searchResult.GetDirectoryEntry())
                            {
                                // Contains and Remove compare the stored strings exactly, case
                                // included, so MemberDN must match the stored DN as written. A DN
                                // that is not present leaves Removed false and writes nothing.
                                if (Group.Properties["member"].Contains(MemberDN))
                                {
                                    Group.Properties["member"].Remove(MemberDN);
                                    Group.CommitChanges();
                                    Removed = true;
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            return Removed;
        }
    }
}
