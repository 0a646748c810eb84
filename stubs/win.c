/* Stand-in for the kernel32 and advapi32 calls of WindowsControlClient, built as kernel32.dll.so and
   advapi32.dll.so. The service manager reads a registry of one file per service, named after it, in
   $GARROBEX_SCM_DIR (else $TMPDIR or /tmp), holding "state pid"; the service stand-in writes it. */
#define _GNU_SOURCE
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <uchar.h>

int GetNamedPipeServerProcessId(long fd, unsigned *pid) {
  struct ucred cred; socklen_t len = sizeof cred;
  if (getsockopt(fd, SOL_SOCKET, SO_PEERCRED, &cred, &len)) return 0;
  *pid = cred.pid; return 1;
}

void *OpenSCManager(const char16_t *machine, const char16_t *database, unsigned access) {
  char *dir = getenv("GARROBEX_SCM_DIR");
  if (!dir) dir = getenv("TMPDIR");
  return strdup(dir ? dir : "/tmp");
}

void *OpenService(char *manager, const char16_t *name, unsigned access) {
  char *path = malloc(strlen(manager) + 258), *end = path + sprintf(path, "%s/", manager);
  for (int i = 0; name[i] && i < 256; i++) *end++ = (char)name[i];
  *end = 0;
  FILE *file = fopen(path, "r");
  if (!file) { free(path); errno = 1060; return 0; }
  fclose(file); return path;
}

int QueryServiceStatusEx(char *service, int level, unsigned *status, int size, int *needed) {
  FILE *file = fopen(service, "r");
  if (!file) return 0;
  memset(status, 0, size);
  int read = fscanf(file, "%u %u", &status[1], &status[7]);
  fclose(file); *needed = size; return read == 2;
}

int CloseServiceHandle(void *handle) { free(handle); return 1; }
