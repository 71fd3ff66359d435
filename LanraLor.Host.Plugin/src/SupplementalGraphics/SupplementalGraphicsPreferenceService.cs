/*
 * Holds the enabled preference in memory, loading it once from the store and changing it only
 * after the store accepts a new value.
 */
using System;
using System.Threading;
using LanraLor.Host.Infrastructure.Settings;

namespace LanraLor.Host.Plugin.SupplementalGraphics
{
    internal sealed class SupplementalGraphicsPreferenceService
    {
        private readonly SupplementalGraphicsPreferenceStore store;
        /// <summary>
        /// 1 means enabled, 0 disabled; read and written with Volatile so other threads see the
        /// latest value.
        /// </summary>
        private int enabled;

        internal SupplementalGraphicsPreferenceService(
            SupplementalGraphicsPreferenceStore store)
        {
            if (store == null) throw new ArgumentNullException("store");
            this.store = store;
            enabled = store.LoadEnabledOrDefault() ? 1 : 0;
        }

        internal bool Enabled
        {
            get { return Volatile.Read(ref enabled) == 1; }
        }

        internal bool TrySetEnabled(bool value, out string error)
        {
            // If the store write fails, the in-memory value is left unchanged and the store's
            // error is returned.
            if (!store.TryWriteEnabled(value, out error)) return false;
            Volatile.Write(ref enabled, value ? 1 : 0);
            return true;
        }
    }
}
