/*
 * Holds an optional source IP override and raises OnOverrideSrcUpdated only when an assignment
 * actually changes the value.
 */
using System;

namespace Shared.Client.Logic.Provider
{
    public class OverrideSrcIpProvider
    {
        private string? _overrideSrcIp;

        public event Action? OnOverrideSrcUpdated;

        public string? OverrideSrcIp
        {
            get => _overrideSrcIp;
            set
            {
                var previousOverrideSrcIp = _overrideSrcIp;
                _overrideSrcIp = value;
                // Strings compare by value here, so assigning the same text again, or null twice,
                // raises no event.
                if (_overrideSrcIp != previousOverrideSrcIp)
                {
                    OnOverrideSrcUpdated?.Invoke();
                }
            }
        }
    }
}
