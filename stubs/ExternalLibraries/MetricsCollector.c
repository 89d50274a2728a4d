/*
 * Stand-in for the native metrics collector library, outside code that can't be had here. Written
 * from the wrapper's callers: it keeps each record it is given and posts the records it holds as a
 * JSON array through the post callback, and logs through the log callback. Every entry point
 * returns 0 for success and another code for a failure.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum
{
    SUCCESS = 0,
    ERROR_NOT_INITIALIZED = 1,
    ERROR_ALREADY_INITIALIZED = 2,
    ERROR_INVALID_CONFIGURATION = 3,
    ERROR_POST_FAILED = 4
};

enum { LOG_INFO = 1, LOG_ERROR = 3 };

typedef struct
{
    const char *Key;
    const char *Value;
} KeyValuePair;

typedef int (*PostCallback)(void *context, const char *url, const char *payload, KeyValuePair *headers);
typedef void (*LogCallback)(void *context, int logLevel, const char *message);

typedef struct
{
    const char *DeviceID;
    const char *ApplicationID;
    const char *ApplicationName;
    const char *ApplicationVersion;
    const char *MetricCollectionURL;
    const char *MetricDataPath;
    PostCallback PostCallback;
    LogCallback LogCallback;
    void *Context;
    int PostIntervalInSeconds;
    int InitialPostDelaySeconds;
    int PostMaxRecords;
    int DBMaxRecords;
    int DisableSender;
} MetricsConfiguration;

typedef struct
{
    char *data;
    size_t length;
    size_t capacity;
} Buffer;

static int initialized;
static char *deviceId, *applicationId, *applicationName, *applicationVersion, *collectionUrl;
static PostCallback postCallback;
static LogCallback logCallback;
static void *callbackContext;
static int postMaxRecords;
static char **records;
static int recordCount, recordCapacity;

static char *copy_string(const char *text)
{
    return text == NULL ? NULL : strdup(text);
}

static void append(Buffer *buffer, const char *text, size_t length)
{
    if (buffer->length + length + 1 > buffer->capacity)
    {
        buffer->capacity = (buffer->length + length + 1) * 2;
        buffer->data = realloc(buffer->data, buffer->capacity);
    }
    memcpy(buffer->data + buffer->length, text, length);
    buffer->length += length;
    buffer->data[buffer->length] = '\0';
}

static void append_text(Buffer *buffer, const char *text)
{
    append(buffer, text, strlen(text));
}

/* Appends a JSON string, escaping quotes, backslashes and control characters; null for NULL. */
static void append_json_string(Buffer *buffer, const char *text)
{
    if (text == NULL)
    {
        append_text(buffer, "null");
        return;
    }
    append_text(buffer, "\"");
    for (; *text; text++)
    {
        unsigned char c = (unsigned char)*text;
        char escaped[8];
        if (c == '"' || c == '\\')
        {
            escaped[0] = '\\';
            escaped[1] = (char)c;
            append(buffer, escaped, 2);
        }
        else if (c < 0x20)
        {
            snprintf(escaped, sizeof escaped, "\\u%04x", c);
            append(buffer, escaped, 6);
        }
        else
        {
            append(buffer, text, 1);
        }
    }
    append_text(buffer, "\"");
}

static void append_field(Buffer *buffer, const char *name, const char *value)
{
    append_json_string(buffer, name);
    append_text(buffer, ":");
    append_json_string(buffer, value);
    append_text(buffer, ",");
}

/* Appends a JSON object of the pairs, which end with an entry whose key and value are both NULL. */
static void append_pairs(Buffer *buffer, const KeyValuePair *pairs)
{
    append_text(buffer, "{");
    for (int i = 0; pairs != NULL && (pairs[i].Key != NULL || pairs[i].Value != NULL); i++)
    {
        if (i > 0)
        {
            append_text(buffer, ",");
        }
        append_json_string(buffer, pairs[i].Key);
        append_text(buffer, ":");
        append_json_string(buffer, pairs[i].Value);
    }
    append_text(buffer, "}");
}

static void free_records(void)
{
    for (int i = 0; i < recordCount; i++)
    {
        free(records[i]);
    }
    recordCount = 0;
}

/* Posts the held records; returns 1 when they were delivered or none were held, else 0. */
static int post_records(void)
{
    if (recordCount == 0)
    {
        return 1;
    }
    Buffer payload = { 0 };
    append_text(&payload, "[");
    for (int i = 0; i < recordCount; i++)
    {
        if (i > 0)
        {
            append_text(&payload, ",");
        }
        append_text(&payload, records[i]);
    }
    append_text(&payload, "]");

    KeyValuePair headers[] = { { "Content-Type", "application/json" }, { NULL, NULL } };
    int status = postCallback(callbackContext, collectionUrl, payload.data, headers);
    free(payload.data);
    if (status < 200 || status > 299)
    {
        char message[64];
        snprintf(message, sizeof message, "Posting metrics failed with status %d", status);
        logCallback(callbackContext, LOG_ERROR, message);
        return 0;
    }
    free_records();
    return 1;
}

int InitializeMetricsCollector(MetricsConfiguration configuration)
{
    if (initialized)
    {
        return ERROR_ALREADY_INITIALIZED;
    }
    if (configuration.DeviceID == NULL || configuration.DeviceID[0] == '\0'
        || configuration.MetricCollectionURL == NULL || configuration.MetricCollectionURL[0] == '\0')
    {
        return ERROR_INVALID_CONFIGURATION;
    }
    deviceId = copy_string(configuration.DeviceID);
    applicationId = copy_string(configuration.ApplicationID);
    applicationName = copy_string(configuration.ApplicationName);
    applicationVersion = copy_string(configuration.ApplicationVersion);
    collectionUrl = copy_string(configuration.MetricCollectionURL);
    postCallback = configuration.PostCallback;
    logCallback = configuration.LogCallback;
    callbackContext = configuration.Context;
    postMaxRecords = configuration.PostMaxRecords;
    initialized = 1;
    logCallback(callbackContext, LOG_INFO, "Metrics collector initialized");
    return SUCCESS;
}

int RecordMetric(const char *moduleName, const char *metricName, int metricType, int metricValue,
    KeyValuePair *keyValuePairs, KeyValuePair *tags)
{
    if (!initialized)
    {
        return ERROR_NOT_INITIALIZED;
    }
    Buffer record = { 0 };
    char number[16];
    append_text(&record, "{");
    append_field(&record, "device_id", deviceId);
    append_field(&record, "application_id", applicationId);
    append_field(&record, "application_name", applicationName);
    append_field(&record, "application_version", applicationVersion);
    append_field(&record, "module", moduleName);
    append_field(&record, "name", metricName);
    snprintf(number, sizeof number, "%d", metricType);
    append_text(&record, "\"type\":");
    append_text(&record, number);
    snprintf(number, sizeof number, "%d", metricValue);
    append_text(&record, ",\"value\":");
    append_text(&record, number);
    append_text(&record, ",\"key_values\":");
    append_pairs(&record, keyValuePairs);
    append_text(&record, ",\"tags\":");
    append_pairs(&record, tags);
    append_text(&record, "}");

    if (recordCount == recordCapacity)
    {
        recordCapacity = recordCapacity == 0 ? 16 : recordCapacity * 2;
        records = realloc(records, recordCapacity * sizeof *records);
    }
    records[recordCount++] = record.data;
    if (recordCount >= postMaxRecords)
    {
        post_records();
    }
    return SUCCESS;
}

int FlushMetrics(void)
{
    if (!initialized)
    {
        return ERROR_NOT_INITIALIZED;
    }
    return post_records() ? SUCCESS : ERROR_POST_FAILED;
}

int ShutdownMetricsCollector(void)
{
    if (!initialized)
    {
        return ERROR_NOT_INITIALIZED;
    }
    post_records();
    free_records();
    free(records);
    records = NULL;
    recordCapacity = 0;
    free(deviceId);
    free(applicationId);
    free(applicationName);
    free(applicationVersion);
    free(collectionUrl);
    initialized = 0;
    return SUCCESS;
}
