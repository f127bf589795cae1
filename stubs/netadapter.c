/*
 * Stand-in for wireless adapters on the network; none is here. It answers the 4-byte discovery
 * request (00 00 00 F6) on UDP port 30718 with the reply that Murata1ZMSettings.Parse reads:
 * 00 F7, OEM id (4 bytes, little-endian), WiFi MAC (6), name (33), driver version (33),
 * firmware (128). The adapters come from the file given as its argument, one a line:
 *     IP OEM-ID MAC broadcast|unicast NAME
 * An adapter marked broadcast is on the link and answers the broadcast too; every adapter
 * answers a request sent to its own address. Run it in the adapter side's network namespace.
 */
#include <arpa/inet.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define PORT 30718
#define MAX_ADAPTERS 16

typedef struct {
    int socket, broadcast;
    uint8_t reply[2 + 4 + 6 + 33 + 33 + 128];
} adapter;

static int bound_socket(in_addr_t address)
{
    int s = socket(AF_INET, SOCK_DGRAM, 0), on = 1;
    struct sockaddr_in local = {.sin_family = AF_INET, .sin_port = htons(PORT), .sin_addr.s_addr = address};
    setsockopt(s, SOL_SOCKET, SO_REUSEADDR, &on, sizeof(on));
    if (bind(s, (struct sockaddr *)&local, sizeof(local)) != 0) {
        perror("bind");
        exit(1);
    }
    return s;
}

int main(int argc, char **argv)
{
    adapter adapters[MAX_ADAPTERS];
    struct pollfd fds[MAX_ADAPTERS + 1];
    char line[512], ip[64], mac[32], mode[16], name[64];
    int oem, count = 0;
    FILE *f = argc > 1 ? fopen(argv[1], "r") : NULL;
    if (!f) {
        fprintf(stderr, "usage: netadapter ADAPTERS-FILE\n");
        return 2;
    }
    while (count < MAX_ADAPTERS && fgets(line, sizeof(line), f)) {
        if (sscanf(line, "%63s %d %31s %15s %63[^\r\n]", ip, &oem, mac, mode, name) != 5)
            continue;
        adapter *a = &adapters[count];
        memset(a->reply, 0, sizeof(a->reply));
        a->reply[1] = 0xF7;
        memcpy(a->reply + 2, &oem, 4);
        for (int i = 0; i < 6; i++) {
            unsigned int b = 0;
            sscanf(mac + 2 * i, "%2x", &b);
            a->reply[6 + i] = (uint8_t)b;
        }
        snprintf((char *)a->reply + 12, 33, "%.32s", name);
        snprintf((char *)a->reply + 45, 33, "%s", "1.0");
        snprintf((char *)a->reply + 78, 128, "%s", "1.0.0");
        a->broadcast = strcmp(mode, "broadcast") == 0;
        a->socket = bound_socket(inet_addr(ip));
        fds[count].fd = a->socket;
        fds[count].events = POLLIN;
        count++;
    }
    fclose(f);
    fds[count].fd = bound_socket(htonl(INADDR_ANY));
    fds[count].events = POLLIN;
    fprintf(stderr, "netadapter: %d adapter(s) on port %d\n", count, PORT);
    for (;;) {
        if (poll(fds, count + 1, -1) < 0)
            return 1;
        for (int i = 0; i <= count; i++) {
            uint8_t request[64];
            struct sockaddr_in from;
            socklen_t from_length = sizeof(from);
            if (!(fds[i].revents & POLLIN))
                continue;
            ssize_t n = recvfrom(fds[i].fd, request, sizeof(request), 0, (struct sockaddr *)&from, &from_length);
            if (n != 4 || memcmp(request, "\0\0\0\xF6", 4) != 0)
                continue;
            for (int j = 0; j < count; j++)
                if (j == i || (i == count && adapters[j].broadcast))
                    sendto(adapters[j].socket, adapters[j].reply, sizeof(adapters[j].reply), 0,
                           (struct sockaddr *)&from, from_length);
        }
    }
}
