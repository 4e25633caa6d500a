/*
 * Removes members from configured directory groups once they have been seen in a group for longer
 * than a configured number of minutes. The constructor reads domain credentials, history path,
 * interval and limit from config, then starts a one-shot timer. Each tick runs every configured
 * group through ProcessGroup and re-arms the timer unless Stop was called. ProcessGroup reads the
 * single history JSON file shared by all groups, rebuilds this group's records from the live
 * member list, and writes the whole file back, so each group's pass reads what the previous pass
 * wrote.
 */
using GroupMembershipExpiration.WindowsService.Models;
using DaldeVia;
using DaldeVia.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Timers;
using GroupMember = GroupMembershipExpiration.WindowsService.Models.GroupMember;

namespace GroupMembershipExpiration.WindowsService
{
    public class MyService
    {
        private Timer _timer = new System.Timers.Timer();
        /// <summary>
        /// Set by Stop and read on the timer thread when a pass finishes; volatile so that thread
        /// sees the latest write.
        /// </summary>
        private volatile bool _requestStop = false;

        /// <summary>
        /// Seconds between the end of one pass and the start of the next.
        /// </summary>
        private Int64 _interval = 0;
        private string _historyFile = "";
        private Int32 _allowedNumberOfMinutes = 10;

        private DomainInfo _domainInfo = new DomainInfo();

        public MyService()
        {
            _domainInfo.DN = (string)DaldeVia.Config.GetValue("DN", "", DaldeVia.Config.ConfigValueType.String);
            _domainInfo.FQDN = (string)DaldeVia.Config.GetValue("FQDN", "", DaldeVia.Config.ConfigValueType.String);
            _domainInfo.NetBIOS = (string)DaldeVia.Config.GetValue("NetBIOS", "", DaldeVia.Config.ConfigValueType.String);
            _domainInfo.UserName = (string)DaldeVia.Config.GetValue("UserName", "", DaldeVia.Config.ConfigValueType.String);
            _domainInfo.Password = (string)DaldeVia.Config.GetValue("Password", "", DaldeVia.Config.ConfigValueType.String, "<password-decryption-key>");

            _historyFile = (string)DaldeVia.Config.GetValue("HistoryFile", "", DaldeVia.Config.ConfigValueType.String);
            _interval = (long)DaldeVia.Config.GetValue("Interval", 10, DaldeVia.Config.ConfigValueType.Long);
            _allowedNumberOfMinutes = (int)DaldeVia.Config.GetValue("AllowedNumberOfMinutes", 10, DaldeVia.Config.ConfigValueType.Int);

            Console.WriteLine("****************************************");
            Console.WriteLine(_historyFile);
            Console.WriteLine(_interval);
            Console.WriteLine(_allowedNumberOfMinutes);
            Console.WriteLine("****************************************");

            // Seconds become milliseconds: the config default of 10 gives 10000 ms. With AutoReset
            // off, the timer fires once and the handler re-arms it, so the next wait starts only
            // after a pass has finished.
            _timer.Interval = _interval * 1000;
            _timer.Elapsed += new ElapsedEventHandler(this.OnTimedEvent);
            _timer.AutoReset = false;
            _timer.Start();
        }

        public void Start()
        {
            _requestStop = false;
            _timer.Start();
        }

        public void Stop()
        {
            _requestStop = true;
            _timer.Stop();
        }

        private void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            Console.WriteLine(string.Format("Heartbeat\t{0}", DateTime.Now));

            // The group list is fetched again on every tick.
            List<string> groups = DaldeVia.Config.GetMultiValue("Groups");

            try
            {
                // An exception in one group ends this tick, and the groups after it are skipped
                // until the next tick.
                foreach (string groupName in groups)
                {
                    ProcessGroup(groupName);
                }
            }
            finally
            {
                // Re-arm only when no stop was requested during this pass, also after a pass that
                // failed, so the next one tries again.
                if (!_requestStop)
                {
                    _timer.Start();
                }
            }
        }

        private void ProcessGroup(string groupName)
        {
            List<GroupMember> history = new List<GroupMember>();
            if(File.Exists(_historyFile))
            {
                // With no file yet, history starts empty and every member found gets a fresh
                // first-seen time.
                history = JsonConvert.DeserializeObject<List<GroupMember>>(File.ReadAllText(_historyFile));
            }

            // The live member list decides who is kept: history records for this group whose
            // member is not in it are never carried into current.
            List<GenericGroupMember> groupMembers = DaldeVia.ActiveDirectory.GenericGetGroupMembers(_domainInfo, groupName);

            // Other groups' records are kept as they are.
            List<GroupMember> current = history.Where(g => g.GroupName != groupName).ToList();
            foreach(GenericGroupMember groupMember in groupMembers)
            {
                // Members are matched on group and DistinguishedName, so a user in two groups has a
                // clock in each.
                GroupMember historyItem = history.Where(g => g.GroupName == groupName && g.DistinguishedName == groupMember.DistinguishedName).FirstOrDefault();
                if(historyItem == null)
                {
                    // A new member's clock starts at this pass.
                    current.Add(new GroupMember()
                    {
                        GroupName = groupMember.GroupName,
                        DistinguishedName = groupMember.DistinguishedName,
                        sAMAccountName = groupMember.sAMAccountName,
                        FirstDateObserved = DateTime.Now
                    });
                }
                else
                {
                    // With a limit of 10, a member first seen at 10:00 is removed at an 10:11 pass
                    // (11 > 10) but kept at a 10:10 pass, since exactly 10 is not greater.
                    if ((DateTime.Now - historyItem.FirstDateObserved).TotalMinutes > _allowedNumberOfMinutes)
                    {
                        current.Remove(historyItem);
                        // The removed member's record is not carried forward, so if they are added
                        // back later, their clock starts over.
                        DaldeVia.ActiveDirectory.GenericRemoveGroupMember(_domainInfo, groupName, groupMember.DistinguishedName);
                    }
                    else
                    {
                        // The original first-seen time is kept, so the member's clock keeps
                        // running across passes.
                        current.Add(historyItem);
                    }
                }
            }

            // Anyone no longer in this group drops out of history.
            File.WriteAllText(_historyFile, JsonConvert.SerializeObject(current));
        }
    }
}
