// Stand-in for the Serenity Companion transport (DorlaDex.Common.TransferService.SerenityCompanion) and
// its service's models (SerenityCompanion.Models). The Companion service is a server that commands the
// card: here it is the same simulated adapter as the Bluetooth LE stand-in, reporting its own CommsType.
using DorlaDex.Common.TransferService.Core.Enum;

namespace SerenityCompanion.Models.Models
{
    public class PingResponse
    {
        public bool Success { get; set; }
    }
}

namespace DorlaDex.Common.TransferService.SerenityCompanion
{
    public class TransferServiceImpl : BluetoothLE.TransferServiceImpl
    {
        public override CommsType GetCommsType() => CommsType.SerenityCompanion;
    }
}
