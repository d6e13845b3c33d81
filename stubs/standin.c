/*
 * Stand-in for Apple's Mobile Device library (iTunesMobileDevice), CoreFoundation and an iPhone.
 *
 * Neither Apple library nor a phone exists where this project is built and tested, so this one
 * library answers the binding's calls under both names (libiTunesMobileDevice.so and
 * libCoreFoundation.so, two copies of one file: every object carries its own type tag) and plays
 * one phone. The phone is the folder named by the environment variable IPHONE_STANDIN: its
 * device.plist says who the phone is, its files/ folder is the phone's content, one domain a
 * first-level folder. No variable or no device.plist: no phone connects.
 *
 * The phone's com.apple.mobilebackup2 service is a thread at the far end of a socketpair that
 * speaks the DeviceLink protocol: it backs files/ up into the computer's folder, restores a
 * backup folder into files/ (with RemoveItemsNotRestored, deleting the files the backup lacks),
 * lists a backup for Info and keeps CloudBackupState in device.plist.
 */
#include <arpa/inet.h>
#include <dirent.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <unistd.h>
#include <plist/plist.h>

enum { TAG_STRING = 0x5701, TAG_BOOLEAN, TAG_DICTIONARY, TAG_DATA, TAG_DEVICE, TAG_CONNECTION };

#define ERROR_NO_PHONE ((int)0xE8000001)
#define ERROR_NO_SERVICE ((int)0xE8000022)
#define CODE_FILE_DATA 0x0C
#define CODE_SUCCESS 0x00
#define CHUNK 32768

typedef struct { long tag; } cf_object;
typedef struct { long tag; char text[]; } cf_string;
typedef struct { long tag; long value; } cf_boolean;
typedef struct { long tag; long count; const void *keys[32]; const void *values[32]; } cf_dictionary;
typedef struct { long tag; long length; unsigned char bytes[]; } cf_data;
typedef struct { long tag; int host; int phone; pthread_t thread; } connection;
typedef struct { long version; void *retain, *release, *copy_description, *equal, *hash; } dictionary_callbacks;
typedef struct { void *dev; unsigned int msg; void *subscription; } am_device_notification_callback_info;
typedef struct { char **items; size_t count; } list;

static const cf_boolean true_object = { TAG_BOOLEAN, 1 };
static const cf_boolean false_object = { TAG_BOOLEAN, 0 };
const void *kCFBooleanTrue = &true_object;
const dictionary_callbacks kCFTypeDictionaryKeyCallBacks = { 0 };
const dictionary_callbacks kCFTypeDictionaryValueCallBacks = { 0 };
static cf_object device = { TAG_DEVICE };
static long subscription;

/* ---- CoreFoundation ---- */

void *CFStringCreateWithCString(void *allocator, const char *text, unsigned int encoding)
{
    cf_string *s = malloc(sizeof(cf_string) + strlen(text) + 1);
    s->tag = TAG_STRING;
    strcpy(s->text, text);
    return s;
}

int CFStringGetCString(const cf_string *s, char *buffer, long size, unsigned int encoding)
{
    if (s == NULL || s->tag != TAG_STRING || (long)strlen(s->text) >= size)
        return 0;
    strcpy(buffer, s->text);
    return 1;
}

long CFGetTypeID(const cf_object *o) { return o->tag; }
long CFStringGetTypeID(void) { return TAG_STRING; }
long CFBooleanGetTypeID(void) { return TAG_BOOLEAN; }
int CFBooleanGetValue(const cf_boolean *b) { return (int)b->value; }

void *CFDictionaryCreateMutable(void *allocator, long capacity, const void *key_callbacks, const void *value_callbacks)
{
    cf_dictionary *d = calloc(1, sizeof(cf_dictionary));
    d->tag = TAG_DICTIONARY;
    return d;
}

static int same_key(const cf_object *a, const cf_object *b)
{
    return a == b || (a->tag == TAG_STRING && b->tag == TAG_STRING && strcmp(((const cf_string *)a)->text, ((const cf_string *)b)->text) == 0);
}

void CFDictionarySetValue(cf_dictionary *d, const void *key, const void *value)
{
    long i = 0;
    while (i < d->count && !same_key(d->keys[i], key))
        i++;
    if (i == 32)
        return;
    d->keys[i] = key;
    d->values[i] = value;
    if (i == d->count)
        d->count++;
}

void *CFDataCreate(void *allocator, const unsigned char *bytes, long length)
{
    cf_data *d = malloc(sizeof(cf_data) + length);
    d->tag = TAG_DATA;
    d->length = length;
    memcpy(d->bytes, bytes, length);
    return d;
}

const unsigned char *CFDataGetBytePtr(const cf_data *d) { return d->bytes; }
long CFDataGetLength(const cf_data *d) { return d->length; }

int AMDServiceConnectionInvalidate(connection *c);

void CFRelease(cf_object *o)
{
    if (o == NULL || o->tag == TAG_BOOLEAN || o->tag == TAG_DEVICE)
        return;
    if (o->tag == TAG_CONNECTION)
        AMDServiceConnectionInvalidate((connection *)o);
    free(o);
}

/* ---- the phone's folder ---- */

static char *read_file(const char *path, size_t *length)
{
    FILE *f = fopen(path, "rb");
    if (f == NULL)
        return NULL;
    fseek(f, 0, SEEK_END);
    *length = (size_t)ftell(f);
    fseek(f, 0, SEEK_SET);
    char *data = malloc(*length + 1);
    if (fread(data, 1, *length, f) != *length) {
        free(data);
        data = NULL;
    }
    fclose(f);
    return data;
}

static int write_file(const char *path, const char *data, size_t length)
{
    char folder[4096];
    snprintf(folder, sizeof(folder), "%s", path);
    for (char *slash = strchr(folder + 1, '/'); slash != NULL; slash = strchr(slash + 1, '/')) {
        *slash = '\0';
        mkdir(folder, 0755);
        *slash = '/';
    }
    FILE *f = fopen(path, "wb");
    if (f == NULL)
        return 0;
    size_t written = fwrite(data, 1, length, f);
    return fclose(f) == 0 && written == length;
}

static void phone_path(char *path, size_t size, const char *name)
{
    snprintf(path, size, "%s/%s", getenv("IPHONE_STANDIN"), name);
}

static plist_t device_info(void)
{
    char path[4096];
    size_t length = 0;
    plist_t info = NULL;
    if (getenv("IPHONE_STANDIN") == NULL)
        return NULL;
    phone_path(path, sizeof(path), "device.plist");
    char *data = read_file(path, &length);
    if (data != NULL)
        plist_from_memory(data, (uint32_t)length, &info);
    free(data);
    return info;
}

static int phone_present(void)
{
    plist_t info = device_info();
    plist_free(info);
    return info != NULL;
}

static char *info_string(plist_t info, const char *key)
{
    char *value = NULL;
    plist_t node = plist_dict_get_item(info, key);
    if (plist_get_node_type(node) == PLIST_STRING)
        plist_get_string_val(node, &value);
    return value;
}

static int info_bool(plist_t dict, const char *key)
{
    plist_t node = plist_dict_get_item(dict, key);
    return plist_get_node_type(node) == PLIST_BOOLEAN && plist_bool_val_is_true(node);
}

/* ---- Mobile Device: the device ---- */

int AMDeviceNotificationSubscribe(void (*callback)(am_device_notification_callback_info *, void *), unsigned int unused0, unsigned int unused1, void *arg, void **notification)
{
    am_device_notification_callback_info message = { &device, 1, &subscription };
    *notification = &subscription;
    if (phone_present())
        callback(&message, arg);
    return 0;
}

static cf_string *copy_string(plist_t info, const char *key)
{
    char *value = info_string(info, key);
    cf_string *s = value == NULL ? NULL : CFStringCreateWithCString(NULL, value, 0);
    free(value);
    return s;
}

cf_string *AMDeviceCopyDeviceIdentifier(void *dev)
{
    plist_t info = device_info();
    cf_string *s = info == NULL ? NULL : copy_string(info, "UniqueDeviceID");
    plist_free(info);
    return s;
}

const void *AMDeviceCopyValue(void *dev, const cf_string *domain, const cf_string *key)
{
    const void *value = NULL;
    plist_t info = device_info();
    plist_t node = info == NULL ? NULL : plist_dict_get_item(info, key->text);
    if (plist_get_node_type(node) == PLIST_STRING)
        value = copy_string(info, key->text);
    else if (plist_get_node_type(node) == PLIST_BOOLEAN)
        value = plist_bool_val_is_true(node) ? &true_object : &false_object;
    plist_free(info);
    return value;
}

int AMDeviceConnect(void *dev) { return phone_present() ? 0 : ERROR_NO_PHONE; }
int AMDeviceDisconnect(void *dev) { return 0; }
int AMDeviceIsPaired(void *dev) { return 1; }
int AMDevicePair(void *dev) { return 0; }
int AMDeviceValidatePairing(void *dev) { return 0; }
int AMDeviceStartSession(void *dev) { return phone_present() ? 0 : ERROR_NO_PHONE; }
int AMDeviceStopSession(void *dev) { return 0; }

/* ---- Mobile Device: the service connection ---- */

static void *phone_main(void *arg);

int AMDeviceSecureStartService(void *dev, const cf_string *service, const void *options, connection **result)
{
    int fds[2];
    if (strcmp(service->text, "com.apple.mobilebackup2") != 0 || !phone_present())
        return ERROR_NO_SERVICE;
    if (socketpair(AF_UNIX, SOCK_STREAM, 0, fds) != 0)
        return ERROR_NO_SERVICE;
    connection *c = malloc(sizeof(connection));
    c->tag = TAG_CONNECTION;
    c->host = fds[0];
    c->phone = fds[1];
    pthread_create(&c->thread, NULL, phone_main, c);
    *result = c;
    return 0;
}

static int send_all(int fd, const void *buffer, size_t length)
{
    const char *p = buffer;
    while (length > 0) {
        ssize_t n = send(fd, p, length, MSG_NOSIGNAL);
        if (n <= 0)
            return 0;
        p += n;
        length -= (size_t)n;
    }
    return 1;
}

static int receive_all(int fd, void *buffer, size_t length)
{
    return length == 0 || recv(fd, buffer, length, MSG_WAITALL) == (ssize_t)length;
}

int AMDServiceConnectionSend(connection *c, const void *buffer, size_t length)
{
    return send_all(c->host, buffer, length) ? (int)length : -1;
}

int AMDServiceConnectionReceive(connection *c, void *buffer, size_t length)
{
    ssize_t n = recv(c->host, buffer, length, MSG_WAITALL);
    return n < 0 ? 0 : (int)n;
}

int AMDServiceConnectionInvalidate(connection *c)
{
    if (c->host < 0)
        return 0;
    shutdown(c->host, SHUT_RDWR);
    pthread_join(c->thread, NULL);
    close(c->host);
    c->host = -1;
    return 0;
}

/* ---- the phone's end: DeviceLink messages ---- */

static int send_length(int fd, uint32_t length)
{
    uint32_t be = htonl(length);
    return send_all(fd, &be, 4);
}

static int send_plist(int fd, plist_t message)
{
    char *xml = NULL;
    uint32_t length = 0;
    plist_to_xml(message, &xml, &length);
    int ok = send_length(fd, length) && send_all(fd, xml, length);
    free(xml);
    plist_free(message);
    return ok;
}

static plist_t receive_plist(int fd)
{
    uint32_t be = 0;
    plist_t message = NULL;
    if (!receive_all(fd, &be, 4))
        return NULL;
    uint32_t length = ntohl(be);
    char *data = malloc(length + 1);
    if (receive_all(fd, data, length))
        plist_from_memory(data, length, &message);
    free(data);
    return message;
}

static plist_t array_of(const char *name, plist_t first, plist_t second, plist_t third)
{
    plist_t array = plist_new_array();
    plist_array_append_item(array, plist_new_string(name));
    plist_t items[] = { first, second, third };
    for (int i = 0; i < 3 && items[i] != NULL; i++)
        plist_array_append_item(array, items[i]);
    return array;
}

static int is_string(plist_t node, const char *text)
{
    return PLIST_IS_STRING(node) && plist_string_val_compare(node, text) == 0;
}

static int is_message(plist_t message, const char *name)
{
    return PLIST_IS_ARRAY(message) && is_string(plist_array_get_item(message, 0), name);
}

/* The dictionary of a ["DLMessageProcessMessage", {...}] from the host, NULL for anything else. */
static plist_t receive_process_message(int fd, plist_t *message)
{
    *message = receive_plist(fd);
    plist_t dict = plist_array_get_item(*message, 1);
    if (!is_message(*message, "DLMessageProcessMessage") || plist_get_node_type(dict) != PLIST_DICT)
        return NULL;
    return dict;
}

/* Reads the host's ["DLMessageStatusResponse", code, text, value]; its code, or -1 when none came. */
static int64_t receive_status(int fd, plist_t *value)
{
    uint64_t code = (uint64_t)-1;
    plist_t message = receive_plist(fd);
    if (is_message(message, "DLMessageStatusResponse"))
        plist_get_uint_val(plist_array_get_item(message, 1), &code);
    plist_t item = plist_array_get_item(message, 3);
    if (value != NULL)
        *value = item != NULL ? plist_copy(item) : NULL;
    plist_free(message);
    return (int64_t)code;
}

static void list_add(list *l, const char *item)
{
    l->items = realloc(l->items, (l->count + 1) * sizeof(char *));
    l->items[l->count++] = strdup(item);
}

static int list_contains(const list *l, const char *item)
{
    for (size_t i = 0; i < l->count; i++)
        if (strcmp(l->items[i], item) == 0)
            return 1;
    return 0;
}

static void list_free(list *l)
{
    for (size_t i = 0; i < l->count; i++)
        free(l->items[i]);
    free(l->items);
}

/* ---- Backup: files/ into the computer's TargetIdentifier/ folder ---- */

static void find_files(const char *root, const char *relative, list *files)
{
    char path[4096], child[4096];
    struct dirent **entries;
    struct stat st;
    snprintf(path, sizeof(path), "%s%s%s", root, *relative ? "/" : "", relative);
    int n = scandir(path, &entries, NULL, alphasort);
    for (int i = 0; i < n; i++) {
        const char *name = entries[i]->d_name;
        if (strcmp(name, ".") != 0 && strcmp(name, "..") != 0) {
            snprintf(child, sizeof(child), "%s%s%s", relative, *relative ? "/" : "", name);
            snprintf(path, sizeof(path), "%s/%s", root, child);
            if (stat(path, &st) == 0 && S_ISDIR(st.st_mode))
                find_files(root, child, files);
            else if (S_ISREG(st.st_mode))
                list_add(files, child);
        }
        free(entries[i]);
    }
    free(entries);
}

/* One file of an upload: its name on the phone, its path in the backup, then its data in chunks. */
static int send_file(int fd, const char *name, const char *backup_path, const char *data, size_t length)
{
    char code = CODE_SUCCESS;
    if (!send_length(fd, strlen(name)) || !send_all(fd, name, strlen(name)) || !send_length(fd, strlen(backup_path)) || !send_all(fd, backup_path, strlen(backup_path)))
        return 0;
    for (size_t sent = 0; sent < length; sent += CHUNK) {
        size_t n = length - sent < CHUNK ? length - sent : CHUNK;
        char chunk_code = CODE_FILE_DATA;
        if (!send_length(fd, (uint32_t)n + 1) || !send_all(fd, &chunk_code, 1) || !send_all(fd, data + sent, n))
            return 0;
    }
    return send_length(fd, 1) && send_all(fd, &code, 1);
}

static int upload_files(int fd, double progress, const char **names, const char **backup_paths, char **data, size_t *lengths, int count)
{
    uint64_t total = 0;
    for (int i = 0; i < count; i++)
        total += lengths[i];
    if (!send_plist(fd, array_of("DLMessageUploadFiles", plist_new_dict(), plist_new_real(progress), plist_new_uint(total))))
        return 0;
    for (int i = 0; i < count; i++)
        if (!send_file(fd, names[i], backup_paths[i], data[i], lengths[i]))
            return 0;
    return send_length(fd, 0) && receive_status(fd, NULL) == 0;
}

static char *to_binary(plist_t dict, size_t *length)
{
    char *data = NULL;
    uint32_t n = 0;
    plist_to_bin(dict, &data, &n);
    plist_free(dict);
    *length = n;
    return data;
}

static int backup(int fd, plist_t request, plist_t info, const char *udid, char **description)
{
    char files_folder[4096], path[4096], backup_path[4096];
    list files = { 0 }, made = { 0 };
    int ok = 1;
    phone_path(files_folder, sizeof(files_folder), "files");
    find_files(files_folder, "", &files);
    for (size_t i = 0; ok && i < files.count; i++) {
        double progress = 100.0 * (double)i / (double)files.count;
        for (char *slash = strchr(files.items[i], '/'); ok && slash != NULL; slash = strchr(slash + 1, '/')) {
            snprintf(path, sizeof(path), "%s/%.*s", udid, (int)(slash - files.items[i]), files.items[i]);
            if (!list_contains(&made, path)) {
                list_add(&made, path);
                ok = send_plist(fd, array_of("DLMessageCreateDirectory", plist_new_string(path), plist_new_real(progress), NULL)) && receive_status(fd, NULL) == 0;
            }
        }
        size_t length = 0;
        snprintf(path, sizeof(path), "%s/%s", files_folder, files.items[i]);
        snprintf(backup_path, sizeof(backup_path), "%s/%s", udid, files.items[i]);
        char *data = ok ? read_file(path, &length) : NULL;
        const char *name = files.items[i], *target = backup_path;
        ok = data != NULL && upload_files(fd, progress, &name, &target, &data, &length, 1);
        free(data);
    }
    if (ok) {
        plist_t status = plist_new_dict(), manifest = plist_new_dict();
        plist_dict_set_item(status, "SnapshotState", plist_new_string("finished"));
        plist_dict_set_item(status, "IsFullBackup", plist_new_bool(info_bool(plist_dict_get_item(request, "Options"), "ForceFullBackup")));
        plist_dict_set_item(manifest, "IsEncrypted", plist_new_bool(info_bool(info, "WillEncrypt")));
        char status_path[4096], manifest_path[4096];
        snprintf(status_path, sizeof(status_path), "%s/Status.plist", udid);
        snprintf(manifest_path, sizeof(manifest_path), "%s/Manifest.plist", udid);
        const char *names[] = { "Status.plist", "Manifest.plist" }, *targets[] = { status_path, manifest_path };
        size_t lengths[2];
        char *data[] = { to_binary(status, &lengths[0]), to_binary(manifest, &lengths[1]) };
        ok = upload_files(fd, 100.0, names, targets, data, lengths, 2);
        free(data[0]);
        free(data[1]);
    }
    if (!ok)
        *description = strdup("The computer did not take the backup's files.");
    list_free(&files);
    list_free(&made);
    return ok ? 0 : 1;
}

/* ---- Restore and Info: the computer's backup folder ---- */

/* The host's listing of a backup folder: name -> {DLFileType, DLFileSize, ...}, or NULL. */
static plist_t list_directory(int fd, const char *folder)
{
    plist_t entries = NULL;
    if (!send_plist(fd, array_of("DLContentsOfDirectory", plist_new_string(folder), plist_new_real(0.0), NULL)) || receive_status(fd, &entries) != 0 || plist_get_node_type(entries) != PLIST_DICT) {
        plist_free(entries);
        return NULL;
    }
    return entries;
}

static int find_backup_files(int fd, const char *folder, int top, list *files)
{
    plist_dict_iter iter = NULL;
    char *name = NULL, child[4096];
    plist_t entry = NULL, entries = list_directory(fd, folder);
    int ok = 1;
    if (entries == NULL)
        return 0;
    plist_dict_new_iter(entries, &iter);
    for (plist_dict_next_item(entries, iter, &name, &entry); ok && name != NULL; plist_dict_next_item(entries, iter, &name, &entry)) {
        plist_t type = plist_dict_get_item(entry, "DLFileType");
        snprintf(child, sizeof(child), "%s/%s", folder, name);
        if (is_string(type, "DLFileTypeDirectory"))
            ok = find_backup_files(fd, child, 0, files);
        else if (is_string(type, "DLFileTypeRegular") && !(top && (strcmp(name, "Manifest.plist") == 0 || strcmp(name, "Status.plist") == 0 || strcmp(name, "Info.plist") == 0)))
            list_add(files, child);
        free(name);
        name = NULL;
    }
    free(name);
    free(iter);
    plist_free(entries);
    return ok;
}

/* Reads the files that the host streams for a DownloadFiles into files/; the count of files that failed. */
static int receive_files(int fd, char **description)
{
    uint32_t be = 0;
    int failed = 0;
    char path[4096];
    while (receive_all(fd, &be, 4) && ntohl(be) > 0) {
        uint32_t length = ntohl(be);
        char *name = calloc(1, length + 1), *data = NULL, code = CODE_FILE_DATA;
        size_t size = 0;
        int whole = receive_all(fd, name, length);
        while (whole && code == CODE_FILE_DATA && (whole = receive_all(fd, &be, 4) && receive_all(fd, &code, 1))) {
            length = ntohl(be) - 1;
            data = realloc(data, size + length + 1);
            whole = receive_all(fd, data + size, length);
            if (code == CODE_FILE_DATA)
                size += length;
        }
        if (!whole) {
            free(name);
            free(data);
            return failed + 1;
        }
        const char *slash = strchr(name, '/');
        phone_path(path, sizeof(path), "files/");
        strncat(path, slash != NULL ? slash + 1 : name, sizeof(path) - strlen(path) - 1);
        if (code != CODE_SUCCESS || !write_file(path, data, size)) {
            failed++;
            free(*description);
            *description = code != CODE_SUCCESS && data != NULL ? strndup(data + size, length) : strdup(name);
        }
        free(name);
        free(data);
    }
    return failed;
}

/* RemoveItemsNotRestored: deletes the phone's files that are not among the restored ones. */
static void remove_items_not_restored(const char *source, const list *restored)
{
    char files_folder[4096], path[4096];
    list files = { 0 };
    phone_path(files_folder, sizeof(files_folder), "files");
    find_files(files_folder, "", &files);
    for (size_t i = 0; i < files.count; i++) {
        snprintf(path, sizeof(path), "%s/%s", source, files.items[i]);
        if (!list_contains(restored, path)) {
            snprintf(path, sizeof(path), "%s/%s", files_folder, files.items[i]);
            unlink(path);
        }
    }
    list_free(&files);
}

static int restore(int fd, plist_t request, const char *source, char **description)
{
    list files = { 0 };
    if (!find_backup_files(fd, source, 1, &files)) {
        *description = strdup("Could not list the backup.");
        list_free(&files);
        return 1;
    }
    plist_t paths = plist_new_array();
    for (size_t i = 0; i < files.count; i++)
        plist_array_append_item(paths, plist_new_string(files.items[i]));
    if (!send_plist(fd, array_of("DLMessageDownloadFiles", paths, plist_new_real(0.0), NULL))) {
        list_free(&files);
        return 1;
    }
    int failed = receive_files(fd, description);
    if (receive_status(fd, NULL) != 0 && failed == 0)
        failed = 1;
    if (failed == 0 && info_bool(plist_dict_get_item(request, "Options"), "RemoveItemsNotRestored"))
        remove_items_not_restored(source, &files);
    list_free(&files);
    if (failed > 0 && *description == NULL)
        *description = strdup("The computer did not send the backup's files.");
    return failed > 0 ? 1 : 0;
}

static char *backup_contents(int fd, const char *source)
{
    plist_dict_iter iter = NULL;
    char *name = NULL, *type = NULL, line[4096];
    uint64_t size = 0;
    plist_t entry = NULL, entries = list_directory(fd, source);
    char *content = strdup("");
    if (entries == NULL)
        return content;
    plist_dict_new_iter(entries, &iter);
    for (plist_dict_next_item(entries, iter, &name, &entry); name != NULL; plist_dict_next_item(entries, iter, &name, &entry)) {
        plist_get_string_val(plist_dict_get_item(entry, "DLFileType"), &type);
        plist_get_uint_val(plist_dict_get_item(entry, "DLFileSize"), &size);
        snprintf(line, sizeof(line), "%s\t%s\t%llu\n", name, type, (unsigned long long)size);
        content = realloc(content, strlen(content) + strlen(line) + 1);
        strcat(content, line);
        free(name);
        free(type);
        name = type = NULL;
    }
    free(iter);
    plist_free(entries);
    return content;
}

static int enable_cloud_backup(plist_t request, plist_t info, char **description)
{
    char path[4096], *xml = NULL;
    uint32_t length = 0;
    plist_t holder = plist_dict_get_item(request, "CloudBackupState") != NULL ? request : plist_dict_get_item(request, "Options");
    plist_dict_set_item(info, "CloudBackupState", plist_new_bool(info_bool(holder, "CloudBackupState")));
    plist_to_xml(info, &xml, &length);
    phone_path(path, sizeof(path), "device.plist");
    int ok = write_file(path, xml, length);
    free(xml);
    if (!ok)
        *description = strdup("Could not keep the cloud backup state.");
    return ok ? 0 : 1;
}

/* ---- the conversation ---- */

static int version_exchange(int fd)
{
    plist_t reply = NULL;
    int ok = send_plist(fd, array_of("DLMessageVersionExchange", plist_new_uint(300), plist_new_uint(0), NULL));
    if (ok) {
        reply = receive_plist(fd);
        ok = is_message(reply, "DLMessageVersionExchange") && is_string(plist_array_get_item(reply, 1), "DLVersionsOk");
        plist_free(reply);
    }
    return ok && send_plist(fd, array_of("DLMessageDeviceReady", NULL, NULL, NULL));
}

/* Answers the host's Hello with the highest protocol version that both sides speak. */
static int hello(int fd)
{
    const double phone_versions[] = { 2.0, 2.1 };
    double chosen = 0, version = 0;
    plist_t message = NULL;
    plist_t request = receive_process_message(fd, &message);
    plist_t name = plist_dict_get_item(request, "MessageName");
    plist_t versions = plist_dict_get_item(request, "SupportedProtocolVersions");
    if (!is_string(name, "Hello")) {
        plist_free(message);
        return 0;
    }
    for (uint32_t i = 0; i < plist_array_get_size(versions); i++) {
        plist_get_real_val(plist_array_get_item(versions, i), &version);
        for (int j = 0; j < 2; j++)
            if (version == phone_versions[j] && version > chosen)
                chosen = version;
    }
    plist_free(message);
    plist_t response = plist_new_dict();
    plist_dict_set_item(response, "MessageName", plist_new_string("Response"));
    plist_dict_set_item(response, "ErrorCode", plist_new_uint(chosen > 0 ? 0 : 1));
    if (chosen > 0)
        plist_dict_set_item(response, "ProtocolVersion", plist_new_real(chosen));
    return send_plist(fd, array_of("DLMessageProcessMessage", response, NULL, NULL)) && chosen > 0;
}

static void *phone_main(void *arg)
{
    connection *c = arg;
    int fd = c->phone;
    plist_t message = NULL, info = device_info();
    if (version_exchange(fd) && hello(fd)) {
        plist_t request = receive_process_message(fd, &message);
        char *name = info_string(request, "MessageName");
        char *target = info_string(request, "TargetIdentifier");
        char *source = info_string(request, "SourceIdentifier");
        char *description = NULL, *content = NULL;
        int code = 1;
        if (name == NULL || target == NULL)
            description = strdup("Malformed request.");
        else if (strcmp(name, "Backup") == 0)
            code = backup(fd, request, info, target, &description);
        else if (strcmp(name, "Restore") == 0)
            code = restore(fd, request, source != NULL ? source : target, &description);
        else if (strcmp(name, "Info") == 0) {
            content = backup_contents(fd, source != NULL ? source : target);
            code = 0;
        }
        else if (strcmp(name, "EnableCloudBackup") == 0)
            code = enable_cloud_backup(request, info, &description);
        else
            description = strdup("Unknown request.");
        plist_t result = plist_new_dict();
        plist_dict_set_item(result, "ErrorCode", plist_new_uint((uint64_t)code));
        if (description != NULL)
            plist_dict_set_item(result, "ErrorDescription", plist_new_string(description));
        if (content != NULL)
            plist_dict_set_item(result, "Content", plist_new_string(content));
        send_plist(fd, array_of("DLMessageProcessMessage", result, NULL, NULL));
        free(name);
        free(target);
        free(source);
        free(description);
        free(content);
    }
    plist_free(message);
    plist_free(info);
    close(fd);
    return NULL;
}
