// Part of the mod's own helper library (soldavex.ModSdk): a config entry with its handler.
using System;
using BepInEx.Configuration;

namespace soldavex.ModSdk
{
    internal interface ISyncableEntry
    {
        ConfigEntryBase Entry { get; }
        void SetServerValue(string text); // null drops the server's value
    }

    public class DelegatedConfigEntry<T> : ISyncableEntry
    {
        readonly EventHandler m_handler;
        readonly bool m_synced;
        ConfigEntry<T> m_entry;
        bool m_hasServerValue;
        T m_serverValue; // a synced entry's value from the server, while connected to one

        public DelegatedConfigEntry(bool synced) : this(null, synced) { }
        public DelegatedConfigEntry(EventHandler handler, bool synced) { m_handler = handler; m_synced = synced; }

        public ConfigEntry<T> ConfigEntry
        {
            get => m_entry;
            set
            {
                if (m_entry != null) { m_entry.SettingChanged -= m_handler; m_entry.SettingChanged -= ServerConfiguration.Instance.OnSyncedChanged; }
                m_entry = value;
                if (value == null) return;
                value.SettingChanged += m_handler; // the very delegate passed in, so callers can -= it
                if (!m_synced) return;
                value.SettingChanged += ServerConfiguration.Instance.OnSyncedChanged;
                ServerConfiguration.Instance.Add(this);
            }
        }

        public T Value
        {
            get => m_hasServerValue ? m_serverValue : m_entry.Value;
            set => m_entry.Value = value;
        }

        public bool IsKeyPressed() => Value is KeyboardShortcut k && k.IsDown();

        ConfigEntryBase ISyncableEntry.Entry => m_entry;

        void ISyncableEntry.SetServerValue(string text)
        {
            T old = Value;
            if (text != null) m_serverValue = (T)TomlTypeConverter.ConvertToValue(text, typeof(T));
            m_hasServerValue = text != null;
            if (!Equals(old, Value)) m_handler?.Invoke(m_entry, EventArgs.Empty);
        }
    }
}
