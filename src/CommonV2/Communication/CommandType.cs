namespace Mivotor.Chromeleon.DDK.IC.CommonV2.Communication
{
    /// <summary>
    /// Packet type of a firmware command. FirmwareCommandInfo.CommandTypeChars maps each type to the
    /// operation letter on the wire, and each name starts with that letter (None is sent as a space).
    /// The values are distinct because UniqueCommandId is value * 100000 + command id, and Get and
    /// Set are 1 and 2 because IndexOfPair returns value - 1, their place in CreatePair.
    /// A Set reply comes back with the Get letter, so it reaches the status command of the Get.
    /// </summary>
    public enum CommandType
    {
        None = 0,
        Get = 1,
        Set = 2,
        Control = 3,
        Handshake = 4,
        UploadData = 5,
        DownloadFirmware = 6,
        Error = 7,
        Read = 8,
        Write = 9
    }
}
