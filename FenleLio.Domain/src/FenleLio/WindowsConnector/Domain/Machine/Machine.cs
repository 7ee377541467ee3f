/*
 * Models a machine whose active and RDP-session flags change only through paired methods, while
 * its names, address and assignment counts can be set freely. Instances come only from the nested
 * factory, because the constructor is private.
 */
using System;
using Common.Domain;

namespace FenleLio.WindowsConnector.Domain.Machine
{
    public class Machine : IAggregateRoot
    {
        public Guid Id { get; }
        public string DomainName { get; set; }
        public string MachineName { get; set; }
        public string IpAddress { get; set; }
        public bool IsActive { get; private set; }
        public bool IsServer { get; set; }
        public bool IsInRdpSession { get; private set; }
        public int AssignedUserCount { get; set; }
        public int AssignedGroupCount { get; set; }

        /// <summary>
        /// Private, so Factory.Create is the only way to build one, and IsActive and IsInRdpSession
        /// both start false.
        /// </summary>
        private Machine(Guid id)
        {
            Id = id;
        }

        public void DisableMachine()
        {
            IsActive = false;
        }

        public void EnableMachine()
        {
            IsActive = true;
        }

        /// <summary>
        /// Only flips the session flag, so repeated calls change nothing and IsActive is not
        /// checked.
        /// </summary>
        public void Connect()
        {
            IsInRdpSession = true;
        }

        public void Disconnect()
        {
            IsInRdpSession = false;
        }

        public static class Factory
        {
            public static Machine Create(Guid id)
            {
                return new Machine(id);
            }
        }
    }
}
