/* Stand-in for the detector's driver api\iV1VD.dll; no detector is attached to this machine.
   WaitReadV1 reads status words from the feed file that the environment variable VIRTUALV1_FEED
   names, one a line: 32 characters of 0 and 1, most significant bit first, or 0x hex. Other lines
   are skipped, and lines appended while the program runs are read as they come. PlaybackLogV1
   plays a file of the same lines back, one word each interval. While the count that MuteV1 last
   got is above zero, the words carry the mute bit, as the detector reports its mute. */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define MUTE_BIT 0x40000000u
#define NO_DEVICE 0x00000002u

struct source
{
    FILE *file;
    char line[256];
    size_t length;
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct source feed, playback;
static long long playbackInterval, playbackDue;
static unsigned int comPort, lastWord;
static int muteCount;

static long long now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000LL + t.tv_nsec / 1000000;
}

static int parse(const char *line, unsigned int *word)
{
    size_t n = strlen(line);
    if (n > 0 && line[n - 1] == '\r')
        n--;
    if (n == 32 && strspn(line, "01") >= 32)
    {
        *word = 0;
        for (size_t i = 0; i < 32; i++)
            *word = (*word << 1) | (line[i] == '1');
        return 1;
    }
    if (n > 2 && n <= 10 && line[0] == '0' && (line[1] == 'x' || line[1] == 'X')
        && strspn(line + 2, "0123456789abcdefABCDEF") >= n - 2)
    {
        *word = (unsigned int)strtoul(line + 2, NULL, 16);
        return 1;
    }
    return 0;
}

/* The next status word of a whole line; 0 when the file has no more whole lines yet. */
static int nextWord(struct source *source, unsigned int *word)
{
    int c;
    while ((c = fgetc(source->file)) != EOF)
    {
        if (c == '\n')
        {
            source->line[source->length] = '\0';
            source->length = 0;
            if (parse(source->line, word))
                return 1;
        }
        else if (source->length < sizeof source->line - 1)
            source->line[source->length++] = (char)c;
    }
    clearerr(source->file);
    return 0;
}

static void stopPlayback(void)
{
    if (playback.file != NULL)
        fclose(playback.file);
    playback.file = NULL;
}

unsigned int SetComPortV1(unsigned int port)
{
    pthread_mutex_lock(&lock);
    comPort = port;
    pthread_mutex_unlock(&lock);
    return port;
}

int MuteV1(int mute)
{
    pthread_mutex_lock(&lock);
    muteCount = mute;
    pthread_mutex_unlock(&lock);
    return mute;
}

int PlaybackLogV1(const char *filename, int interval)
{
    pthread_mutex_lock(&lock);
    stopPlayback();
    playback.file = fopen(filename, "r");
    playback.length = 0;
    playbackInterval = interval;
    playbackDue = now() + interval;
    pthread_mutex_unlock(&lock);
    return playback.file != NULL;
}

int InPlaybackLogV1(void)
{
    pthread_mutex_lock(&lock);
    int playing = playback.file != NULL;
    pthread_mutex_unlock(&lock);
    return playing;
}

int StopLogPlaybackV1(void)
{
    pthread_mutex_lock(&lock);
    stopPlayback();
    pthread_mutex_unlock(&lock);
    return 1;
}

/* Returns at once with a new word, or after timeout ms with the last word again. */
unsigned int WaitReadV1(unsigned int timeout, unsigned int wait)
{
    long long end = now() + timeout;
    for (;;)
    {
        int fresh = 0;
        pthread_mutex_lock(&lock);
        if (playback.file != NULL)
        {
            if (now() >= playbackDue)
            {
                fresh = nextWord(&playback, &lastWord);
                if (fresh)
                    playbackDue += playbackInterval;
                else
                    stopPlayback();
            }
        }
        else
        {
            const char *name = getenv("VIRTUALV1_FEED");
            if (feed.file == NULL && name != NULL)
                feed.file = fopen(name, "r");
            if (feed.file != NULL)
                fresh = nextWord(&feed, &lastWord);
            else if (now() >= end)
                lastWord = NO_DEVICE;
        }
        unsigned int word = lastWord | (muteCount > 0 ? MUTE_BIT : 0);
        pthread_mutex_unlock(&lock);
        if (fresh || now() >= end)
            return word;
        usleep(10000);
    }
}
