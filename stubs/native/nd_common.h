/*
 * Shared code for the three stand-in native libraries (libNativeDnaml.so, libdnaml.dll.so,
 * libclustalw2.dll.so), which stand in for the program's native tree builder and its builds of
 * PHYLIP dnaml and ClustalW. They hand the work on to Debian's dnaml and clustalw programs, each
 * run in a fresh temporary folder.
 */
#ifndef ND_COMMON_H
#define ND_COMMON_H

#define ND_EXPORT __attribute__((visibility("default")))

/* An alignment: n rows of equal length nsites. */
typedef struct
{
    int n;
    int cap;
    int nsites;
    char **names;
    char **seqs;
} nd_aln;

/* What one dnaml run gives back; every string is malloc'd (or NULL). */
typedef struct
{
    char *newick;   /* one line, names as given */
    double like;    /* Ln Likelihood */
    char *outfile;  /* dnaml's outfile, LF line ends */
    char *hypseq;   /* option 5: ancestral sequences as FASTA */
    char *console;  /* dnaml's screen output, for diagnostics */
} nd_result;

/* Return codes of nd_run. */
#define ND_OK 0
#define ND_BAD_INPUT 1
#define ND_FAILED 2
#define ND_TOO_SMALL 3

void nd_aln_add(nd_aln *a, const char *name, const char *seq);
void nd_aln_free(nd_aln *a);
int nd_aln_parse(const char *text, nd_aln *a);

int nd_run(const char *opts, const char *weights, const char *cats, const double *rates,
           int nrates, const nd_aln *a, const char *seed, nd_result *res);
void nd_result_free(nd_result *r);

char *nd_tmpdir(void);
void nd_rmdir(char *dir);
int nd_write(const char *dir, const char *name, const char *text);
char *nd_read(const char *dir, const char *name);
int nd_spawn(const char *dir, const char *path, const char *name, char *const argv[],
             const char *in);
char *nd_strdup(const char *s);

#endif
