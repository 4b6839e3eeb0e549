/*
 * Stand-in for Dentrix.API.dll, the practice system's native API that BS_Auth loads through
 * DllImport. It answers from its own configuration, read from the environment:
 *   DENTRIX_API_VERSION            the Dentrix version it reports (default 17.2)
 *   DENTRIX_API_CONNECTION_STRING  the ODBC connection string of the stand-in database, as an
 *                                  install where this user is already registered; unset, it
 *                                  hands back nothing.
 * Registering a user with the host's key is not rebuilt: DENTRIXAPI_RegisterUser always refuses,
 * with 2 when the key file does not exist and 1 when it does.
 * Built with: gcc -shared -fPIC -o Dentrix.API.dll dentrix_api.c
 */
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

float DENTRIXAPI_GetDentrixVersion(void)
{
    const char *version = getenv("DENTRIX_API_VERSION");
    return version && *version ? strtof(version, NULL) : 17.2f;
}

void DENTRIXAPI_GetConnectionString(const char *user, const char *password, char *buffer, int size)
{
    const char *connection = getenv("DENTRIX_API_CONNECTION_STRING");
    (void)user;
    (void)password;
    if (buffer == NULL || size <= 0)
        return;
    buffer[0] = '\0';
    if (connection != NULL)
    {
        strncpy(buffer, connection, (size_t)size - 1);
        buffer[size - 1] = '\0';
    }
}

int DENTRIXAPI_RegisterUser(const char *key_file_path)
{
    return key_file_path != NULL && access(key_file_path, R_OK) == 0 ? 1 : 2;
}
