/* Stand-in für kernel32.dll, kein Windows: exportiert nur GetComputerNameEx, das Computer.GetComputerName aufruft.
 * Der Name kommt von dieser Maschine: Hostname, DNS-Domain und voll qualifizierter Name aus dem Resolver.
 * Gebaut mit: gcc -shared -fPIC -o libkernel32.so kernel32.c (AutoupdateLib.csproj tut das beim Build). */
#include <ctype.h>
#include <netdb.h>
#include <string.h>
#include <unistd.h>

/* COMPUTER_NAME_FORMAT: 0..3 NetBIOS, DnsHostname, DnsDomain, DnsFullyQualified; 4..7 dieselben als Physical... */
int GetComputerNameEx(int format, char *buffer, unsigned int *size)
{
    char host[256] = "", fqdn[256] = "", name[256];
    struct addrinfo hints = { 0 }, *info;

    gethostname(host, sizeof host - 1);
    strtok(host, ".");
    strcpy(fqdn, host);
    hints.ai_flags = AI_CANONNAME;
    if (getaddrinfo(host, NULL, &hints, &info) == 0)
    {
        if (info->ai_canonname != NULL && strchr(info->ai_canonname, '.') != NULL)
            strncpy(fqdn, info->ai_canonname, sizeof fqdn - 1);
        freeaddrinfo(info);
    }

    switch (format % 4)
    {
        case 0:
            /* NetBIOS: Großbuchstaben, höchstens 15 Zeichen */
            strncpy(name, host, 15);
            name[15] = 0;
            for (char *p = name; *p; p++)
                *p = toupper((unsigned char)*p);
            break;
        case 1:
            strcpy(name, host);
            break;
        case 2:
            strcpy(name, strchr(fqdn, '.') ? strchr(fqdn, '.') + 1 : "");
            break;
        default:
            strcpy(name, fqdn);
            break;
    }

    /* Windows-Vertrag: bei zu kleinem Puffer 0 und die nötige Größe mit Terminator, sonst die Länge ohne */
    unsigned int len = strlen(name);
    if (buffer == NULL || *size <= len)
    {
        *size = len + 1;
        return 0;
    }
    strcpy(buffer, name);
    *size = len;
    return 1;
}
