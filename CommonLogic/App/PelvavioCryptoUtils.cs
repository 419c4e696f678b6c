namespace CommonLogic.Components
{
    /// <summary>The AES helper of 002 (linked from 002_UraniumExchange/src/PelvavioCryptoUtils.cs), under the name 003 calls.</summary>
    public partial class PelvavioCryptoUtils : Uranium_Exchange.PelvavioCryptoUtils
    {
    }
}
