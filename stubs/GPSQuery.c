/* Stand-in for the GPS library api\GPSQuery.dll, which is not on this machine: it keeps the GPS
   com port that it was given and gives it back. */

static unsigned int gpsComPort = 0;

unsigned int SetGPSComPort(unsigned int port)
{
    gpsComPort = port;
    return port;
}

unsigned int GetGPSComPort(void)
{
    return gpsComPort;
}
