/* Stand-in for the PCI2312 DIO card vendor library: the 16 inputs loop back the 16 outputs. */
#include <string.h>

static unsigned char lines[16];

void *PCI2312_CreateDevice(int deviceId) { return deviceId == 0 ? lines : 0; }
int PCI2312_GetDeviceDI(void *h, unsigned char *di16) { memcpy(di16, lines, 16); return h == lines; }
int PCI2312_SetDeviceDO(void *h, unsigned char *do16) { memcpy(lines, do16, 16); return h == lines; }
int PCI2312_ReleaseDevice(void *h) { return h == lines; }
