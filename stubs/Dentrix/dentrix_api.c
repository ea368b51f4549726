/*
 * Stand-in for the native Dentrix API (Dentrix.API.dll), which can't be had: the two calls the
 * Upload Client and BririVo make. Registration is kept as one file a user in the folder that
 * DENTRIX_API_STATE names (by default /var/lib/dentrix-api); the connection string points at the
 * Dentrix database on the server that DENTRIX_DB_SERVER names (by default localhost), through
 * the ODBC driver that DENTRIX_ODBC_DRIVER names (by default "MariaDB Unicode").
 */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define DENTRIXAPI_ERROR_KEY_FILE 1
#define DENTRIXAPI_ERROR_STATE 2

static const char *setting(const char *name, const char *fallback)
{
    const char *value = getenv(name);
    return value && *value ? value : fallback;
}

/* The registration file of a user: STATE/USER.registered. */
static void registration_path(const char *user, char *path, size_t size)
{
    snprintf(path, size, "%s/%s.registered", setting("DENTRIX_API_STATE", "/var/lib/dentrix-api"), user);
}

/*
 * Registers the developer user whose key file this is; the user is the file's name without its
 * folder and its .dtxkey extension. Returns 0, or an error code when the key file can't be read
 * or the registration can't be kept.
 */
int DENTRIXAPI_RegisterUser(const char *szKeyFilePath)
{
    char user[256], path[1024];
    const char *name = strrchr(szKeyFilePath, '/');
    const char *backslash = strrchr(szKeyFilePath, '\\');
    FILE *key = fopen(szKeyFilePath, "rb");
    if (!key)
        return DENTRIXAPI_ERROR_KEY_FILE;
    fclose(key);

    name = backslash > name ? backslash + 1 : name ? name + 1 : szKeyFilePath;
    snprintf(user, sizeof user, "%s", name);
    if (strlen(user) > 7 && strcmp(user + strlen(user) - 7, ".dtxkey") == 0)
        user[strlen(user) - 7] = '\0';

    mkdir(setting("DENTRIX_API_STATE", "/var/lib/dentrix-api"), 0755);
    registration_path(user, path, sizeof path);
    FILE *registration = fopen(path, "w");
    if (!registration)
        return DENTRIXAPI_ERROR_STATE;
    fclose(registration);
    return 0;
}

/*
 * Writes the ODBC connection string to the Dentrix database for a registered user, with the
 * password given, or an empty string for a user that is not registered.
 */
void DENTRIXAPI_GetConnectionString(const char *szUserId, const char *szPassword, char *szConnectionsString, int ConnectionStringSize)
{
    char path[1024];
    struct stat info;
    if (ConnectionStringSize <= 0)
        return;
    registration_path(szUserId, path, sizeof path);
    if (stat(path, &info) != 0) {
        szConnectionsString[0] = '\0';
        return;
    }
    snprintf(szConnectionsString, ConnectionStringSize, "Driver={%s};Server=%s;Database=admin;Uid=%s;Pwd=%s;",
             setting("DENTRIX_ODBC_DRIVER", "MariaDB Unicode"), setting("DENTRIX_DB_SERVER", "localhost"), szUserId, szPassword);
}
