/* Stand-in for the PCIe8586 digitizer vendor library: one card, channel n reads a flat n x 0.5 V. */
static int card;

int PCIe8586_GetDeviceCount(void) { return 1; }

void *PCIe8586_CreateDevice(int logicalId) { return logicalId == 0 ? &card : 0; }

/* rangeCode 0 = +-5 V, 1 = +-1 V; 14-bit signed codes, interleaved by channel; returns 1 on success. */
int PCIe8586_ReadDeviceAD(void *h, int channelCount, int rangeCode, int clockDivider, short *buffer, int samplesPerChannel)
{
    double range = rangeCode == 1 ? 1 : 5;
    for (int i = 0; i < samplesPerChannel; i++)
        for (int c = 0; c < channelCount; c++) {
            int code = (int)(c * 0.5 / range * 8192);
            buffer[i * channelCount + c] = (short)(code > 8191 ? 8191 : code);
        }
    return h == &card;
}

int PCIe8586_ReleaseDevice(void *h) { return h == &card; }
