/*
 * Plain stand-in for the controller maker's BuildDumpCards library, whose card database format is the maker's own:
 * in the folder given, it writes the ident and access files from the records of the input cards file (one "n ..." line a
 * card) and adds a line to the log file. Returns 0, or 1 when a file can't be opened.
 */
#include <stdio.h>
#include <string.h>

static FILE *open_in(const char *path, const char *name, const char *mode)
{
    char file[4096];
    snprintf(file, sizeof file, "%s/%s", path, name);
    return fopen(file, mode);
}

int BuildCards(const char *path, const char *inputfile, const char *identfile, const char *accessfile,
               const char *fmtsfile, const char *cardsetfile, const char *logfile, int loglvl)
{
    char line[4096], id[256], card[256];
    int cards = 0;
    FILE *in = open_in(path, inputfile, "r");
    FILE *ident = open_in(path, identfile, "w");
    FILE *access = open_in(path, accessfile, "w");
    FILE *log = open_in(path, logfile, "a");
    int result = (in && ident && access && log) ? 0 : 1;
    (void)fmtsfile; (void)cardsetfile;
    while (result == 0 && fgets(line, sizeof line, in))
    {
        if (sscanf(line, "n %255s %255s", id, card) == 2)
        {
            fprintf(ident, "%s %s\n", id, card);
            fprintf(access, "%s %s", id, line + 2 + strlen(id) + 1 + strlen(card));
            cards++;
        }
    }
    if (log)
        fprintf(log, "BuildCards (level %d): %d cards from %s into %s and %s\n", loglvl, cards, inputfile, identfile, accessfile);
    if (in) fclose(in);
    if (ident) fclose(ident);
    if (access) fclose(access);
    if (log) fclose(log);
    return result;
}
