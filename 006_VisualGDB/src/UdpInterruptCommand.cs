/*
 * Stops the target by sending a small UDP datagram to a fixed port on the given host, with each
 * datagram carrying the next sequence number.
 */
using System;

#nullable disable
public class UdpInterruptCommand : AsyncStopHandler
{
  private System.Net.Sockets.UdpClient udpClient;
  private int sequenceNumber = new System.Random().Next();

  public UdpInterruptCommand(string host) => this.udpClient = new System.Net.Sockets.UdpClient(host, 36591);

  public bool IsEnabled => true;

  public bool Execute(IConnection connection, bool flag)
  {
    // Eight bytes: four fixed marker bytes, then the incremented sequence number at offset 4 in
    // machine byte order.
    byte[] packet = new byte[8];
    packet[0] = (byte) 73;
    packet[1] = (byte) 78;
    packet[2] = (byte) 84;
    packet[3] = (byte) 51;
    UdpInterruptCommand command = this;
    int num = command.sequenceNumber + 1;
    command.sequenceNumber = num;
    BitConverter.GetBytes(num).CopyTo((Array) packet, 4);
    this.udpClient.Send(packet, packet.Length);
    return true;
  }
}
