namespace EvvoNia.Savage.Core
{
    // Connection state of the multiroom device.
    /// <summary>Ciclo de vida do link TCP com o multiroom.</summary>
    public enum SavageState
    {
        /// <summary>Sem host/porta configurados.</summary>
        /// <remarks>
        /// NotConfigured is value 0, so an unset field reads as not configured.
        /// </remarks>
        NotConfigured,

        /// <summary>Tentando o TCP connect.</summary>
        Connecting,

        /// <summary>Conectado e trocando quadros.</summary>
        Online,

        /// <summary>Caiu; reconectando com backoff.</summary>
        Disconnected
    }

    /// <summary>Status que o próprio aparelho reporta por zona.</summary>
    public enum ZoneStatus
    {
        /// <summary>
        /// The values add as bits: 1 protection, 2 left stand-by, 4 right stand-by. For example 5 =
        /// 1 + 4.
        /// </summary>
        Ok = 0,
        ProtectionActive = 1,
        LeftChannelStandBy = 2,
        ProtectionAndLeftStandBy = 3,
        RightChannelStandBy = 4,
        ProtectionAndRightStandBy = 5,
        BothChannelsStandBy = 6,
        ProtectionAndBothStandBy = 7
    }
}
