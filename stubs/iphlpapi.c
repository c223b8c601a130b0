/* Stand-in for Windows' iphlpapi.dll on Linux: SendARP only, as WOL._GetMacFromNetwork calls it.
 * The hardware address comes from the kernel's neighbour table (/proc/net/arp), or from the
 * local interface that holds the address (/sys/class/net/<if>/address). */
#include <stdio.h>
#include <string.h>
#include <arpa/inet.h>
#include <ifaddrs.h>

static int parse_mac(const char *text, unsigned char *mac)
{
    unsigned int b[6];
    int i;
    if (sscanf(text, "%x:%x:%x:%x:%x:%x", &b[0], &b[1], &b[2], &b[3], &b[4], &b[5]) != 6)
        return 0;
    for (i = 0; i < 6; i++)
        mac[i] = (unsigned char)b[i];
    return 1;
}

static int from_neighbours(const char *ip, unsigned char *mac)
{
    char line[256], addr[64], hw[64];
    unsigned int type, flags;
    int found = 0;
    FILE *f = fopen("/proc/net/arp", "r");
    if (!f)
        return 0;
    while (!found && fgets(line, sizeof line, f))
        if (sscanf(line, "%63s 0x%x 0x%x %63s", addr, &type, &flags, hw) == 4 && flags != 0 && !strcmp(addr, ip))
            found = parse_mac(hw, mac);
    fclose(f);
    return found;
}

static int from_interfaces(unsigned int dest, unsigned char *mac)
{
    struct ifaddrs *list, *a;
    char path[300], hw[64];
    int found = 0;
    FILE *f;
    if (getifaddrs(&list) != 0)
        return 0;
    for (a = list; a && !found; a = a->ifa_next) {
        if (!a->ifa_addr || a->ifa_addr->sa_family != AF_INET
            || ((struct sockaddr_in *)a->ifa_addr)->sin_addr.s_addr != dest)
            continue;
        snprintf(path, sizeof path, "/sys/class/net/%s/address", a->ifa_name);
        if ((f = fopen(path, "r"))) {
            if (fgets(hw, sizeof hw, f))
                found = parse_mac(hw, mac);
            fclose(f);
        }
    }
    freeifaddrs(list);
    return found;
}

/* DestIP is packed as IPAddress.Address packs it: the address's bytes in network order. */
int SendARP(unsigned int DestIP, unsigned int SrcIP, unsigned char *pMacAddr, int *PhyAddrLen)
{
    unsigned char mac[6];
    struct in_addr in;
    (void)SrcIP;
    in.s_addr = DestIP;
    if (*PhyAddrLen < 6)
        return 111; /* ERROR_BUFFER_OVERFLOW */
    if (!from_neighbours(inet_ntoa(in), mac) && !from_interfaces(DestIP, mac))
        return 67; /* ERROR_BAD_NET_NAME */
    memcpy(pMacAddr, mac, 6);
    *PhyAddrLen = 6;
    return 0;
}
