/*
 * Delegate whose handler may replace the host settings through the ref parameter.
 */
using ZalmeZa.Commands;

public delegate void RemoteHostHandler(object sender, ref RemoteHostSettings host);
