/// <summary>
/// Data read from a channel: count bytes of data starting at offset; streamIndex tells which
/// of the channel's streams it came on.
/// </summary>
public delegate void DataReceivedHandler(object sender, byte[] data, int offset, int count, int streamIndex);
