namespace SeldaLin.Drivers;

/// <summary>Where a WiFi instrument answers: a host name or address, and a port.</summary>
public sealed record NetworkEndpoint(string Address, int Port);
