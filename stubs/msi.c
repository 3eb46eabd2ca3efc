/* Stand-in for Windows Installer's msi.dll, which these machines lack: only the two
   functions that Setup calls. Installed products are listed in the text file named by
   the environment variable MSI_PRODUCTS, a line per product: "{code} version".
   Build: gcc -shared -fPIC -o stubs/libmsi.so stubs/msi.c */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

#define INSTALLSTATE_UNKNOWN (-1)
#define INSTALLSTATE_DEFAULT 5
#define ERROR_MORE_DATA 234
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_PROPERTY 1608

/* Narrows an ASCII UTF-16 string into text. */
static void narrow(const uint16_t *wide, char *text, size_t size)
{
    size_t i = 0;
    for (; wide[i] != 0 && i < size - 1; i++)
        text[i] = (char) wide[i];
    text[i] = 0;
}

/* Copies the version of the product into version; 0 when it is not listed. */
static int find_version(const uint16_t *code, char *version)
{
    char wanted[256], line[512], listed[256];
    const char *path = getenv("MSI_PRODUCTS");
    FILE *file = path != NULL ? fopen(path, "r") : NULL;
    int found = 0;

    narrow(code, wanted, sizeof wanted);
    while (file != NULL && !found && fgets(line, sizeof line, file) != NULL)
        found = sscanf(line, "%255s %255s", listed, version) == 2 && strcmp(listed, wanted) == 0;
    if (file != NULL)
        fclose(file);
    return found;
}

int MsiQueryProductState(const uint16_t *product)
{
    char version[256];
    return find_version(product, version) ? INSTALLSTATE_DEFAULT : INSTALLSTATE_UNKNOWN;
}

int MsiGetProductInfoEx(const uint16_t *product, const uint16_t *userSid, int context,
                        const uint16_t *property, uint16_t *value, int32_t *length)
{
    char version[256], name[64];
    int characters, i;

    if (!find_version(product, version))
        return ERROR_UNKNOWN_PRODUCT;
    narrow(property, name, sizeof name);
    if (strcmp(name, "VersionString") != 0)
        return ERROR_UNKNOWN_PROPERTY;

    characters = (int) strlen(version);
    if (*length <= characters)
    {
        *length = characters;
        return ERROR_MORE_DATA;
    }
    for (i = 0; i <= characters; i++)
        value[i] = (uint16_t) (unsigned char) version[i];
    *length = characters;
    return 0;
}
