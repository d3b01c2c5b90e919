// The device and emulator code calls the serial framing helpers CommunicationHelper; this alias
// points that name at SerialPortCommunicationHelper for the whole assembly.
global using CommunicationHelper = Mivotor.Chromeleon.DDK.IC.Common.Communication.SerialPortCommunicationHelper;
