using System;

namespace BelbeRa
{
    /// <summary>
    /// Separate, time-bounded approval for publishing a USB bus id. The consent binds to the first
    /// session it is published for and stays valid only for that session until it expires.
    /// </summary>
    public sealed class UsbOfferConsent
    {
        public readonly string Bus;
        public readonly string Name;
        public readonly string InstanceId;
        private readonly DateTime expires;
        private string scope;
        public readonly string Id = Guid.NewGuid().ToString("N");

        public UsbOfferConsent(string bus, string name, DateTime now, string instanceId = "")
        {
            InstanceId = instanceId;
            UsbTools.ValidateBus(bus);
            Bus = bus;
            Name = name;
            // The consent lasts 10 minutes from the supplied time.
            expires = now.AddMinutes(10);
        }

        public bool Publish(string session, DateTime now)
        {
            if (string.IsNullOrEmpty(session) || now >= expires) return false;
            // The first non-empty session published for binds the consent. Any later, different
            // session gets false.
            if (scope == null) scope = session;
            return scope == session;
        }

        public bool Allows(string id, string session, DateTime now)
        {
            // Only true after a successful Publish, for the bound session, with the matching
            // consent id, before expiry.
            return id == Id && scope != null && scope == session && now < expires;
        }
    }

    public sealed class UsbDevice
    {
        public string BusId;
        public string Name;
        public string SharedGuid;
        public string InstanceId;
        public bool Shared;

        public override string ToString()
        {
            return Name + " (" + BusId + ")";
        }
    }
}
