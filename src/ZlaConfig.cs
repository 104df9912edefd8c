/*
 * Exposes the archive passwords as one pipe-separated string for editing and turns it back into
 * the array stored in ZlaEnovaConfig.
 */
using Soneta.Business;
using System;

namespace DorbeNor.Enova.ImportZLA
{
    public class ZlaConfig
    {
        public ZlaConfig(Session session)
        {
            Config = new ZlaEnovaConfig(session);
        }
        public ZlaEnovaConfig Config { get; set; }
        [Context] public Session Session { get; set; }

        public string HaslaArchiwum
        {
            get => Config.HaslaArchiwum == null ? null : string.Join("|", Config.HaslaArchiwum).Trim('|');
            set => Config.HaslaArchiwum = value?.Split('|') ?? Array.Empty<string>();
        }
    }
}
