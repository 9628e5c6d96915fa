namespace TuyaSmart.Device
{
    /// <summary>The command numbers of Tuya frames.</summary>
    public enum TuyaDeviceCommand
    {
        Udp = 0,
        UdpRegisterWifi = 1,
        TcpCommand = 7,
        TcpStateChanged = 8,
        TcpStatus = 10
    }
}
