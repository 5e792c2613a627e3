/* libprxlog: the app's file logger (MacFileLogger imports these entry points).
 * prxlog_setup names the folder, the base name and the lowest level written; each module opened
 * with prxlog_open logs to <folder>/<base name>-<module>.log, one time-stamped line per call. */
#include <pthread.h>
#include <stdio.h>
#include <string.h>
#include <time.h>

#define PRXLOG_MAX_MODULES 32
enum { PRXLOG_DEBUG, PRXLOG_INFO, PRXLOG_WARNING, PRXLOG_ERROR, PRXLOG_CRITICAL, PRXLOG_OFF };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char log_dir[1024];
static char log_base[256];
static int log_level = PRXLOG_OFF;
static int is_setup = 0;
static FILE *modules[PRXLOG_MAX_MODULES];
static int module_count = 0;

int prxlog_setup(const char *dir, const char *basename, int level)
{
	if (dir == NULL || basename == NULL || level < PRXLOG_DEBUG || level > PRXLOG_OFF)
		return 1;
	pthread_mutex_lock(&lock);
	snprintf(log_dir, sizeof log_dir, "%s", dir);
	snprintf(log_base, sizeof log_base, "%s", basename);
	log_level = level;
	is_setup = 1;
	pthread_mutex_unlock(&lock);
	return 0;
}

int prxlog_open(const char *modulename, int *id)
{
	char path[1536];
	int result = 0;
	pthread_mutex_lock(&lock);
	if (!is_setup || module_count == PRXLOG_MAX_MODULES) {
		result = 1;
	} else {
		size_t len = strlen(log_dir);
		snprintf(path, sizeof path, "%s%s%s-%s.log", log_dir, (len > 0 && log_dir[len - 1] == '/') ? "" : "/", log_base, modulename);
		modules[module_count] = fopen(path, "a");
		if (modules[module_count] == NULL)
			result = 2;
		else
			*id = module_count++;
	}
	pthread_mutex_unlock(&lock);
	return result;
}

int prxlog_logline(int id, int level, const char *line)
{
	static const char *names[] = { "DEBUG", "INFO", "WARNING", "ERROR", "CRITICAL" };
	char stamp[32];
	time_t now = time(NULL);
	struct tm tm;
	int result = 0;
	pthread_mutex_lock(&lock);
	if (id < 0 || id >= module_count || modules[id] == NULL) {
		result = 1;
	} else if (level >= log_level && level < PRXLOG_OFF && level >= PRXLOG_DEBUG) {
		localtime_r(&now, &tm);
		strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", &tm);
		fprintf(modules[id], "%s %-8s %s\n", stamp, names[level], line);
		fflush(modules[id]);
	}
	pthread_mutex_unlock(&lock);
	return result;
}

int prxlog_shutdown(void)
{
	int i;
	pthread_mutex_lock(&lock);
	for (i = 0; i < module_count; i++) {
		if (modules[i] != NULL)
			fclose(modules[i]);
		modules[i] = NULL;
	}
	module_count = 0;
	is_setup = 0;
	pthread_mutex_unlock(&lock);
	return 0;
}
