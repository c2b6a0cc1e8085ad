/*
 * Stand-in for winspool.Drv, the Windows spooler API that 004 RawPrinterHelper calls to send RAW documents to a
 * printer, built by the 004 project next to PreProcessor.exe. A printer is a folder of the spool directory,
 * $PREPROCESSOR_SPOOL (default: spool in the working folder); each document between StartDocPrinterA and
 * EndDocPrinter becomes a file <n>-<document name>.prn in that folder. An unknown printer can't be opened.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct { char *docName, *outputFile, *dataType; } DOCINFOA;
typedef struct { char folder[4096]; FILE *document; } Printer;

int OpenPrinterA(const char *name, Printer **printer, void *defaults)
{
	const char *spool = getenv("PREPROCESSOR_SPOOL");
	struct stat st;
	Printer *p = calloc(1, sizeof(Printer));
	snprintf(p->folder, sizeof p->folder, "%s/%s", spool && *spool ? spool : "spool", name);
	if (!name || !*name || strchr(name, '/') || stat(p->folder, &st) || !S_ISDIR(st.st_mode)) {
		free(p);
		*printer = NULL;
		return 0;
	}
	*printer = p;
	return 1;
}

int StartDocPrinterA(Printer *p, int level, DOCINFOA *info)
{
	char file[4400], name[200];
	int i;
	if (!p || p->document) return 0;
	snprintf(name, sizeof name, "%s", info && info->docName ? info->docName : "document");
	for (char *c = name; *c; c++) if (*c == '/') *c = '_';
	for (i = 1;; i++) {
		struct stat st;
		snprintf(file, sizeof file, "%s/%d-%s.prn", p->folder, i, name);
		if (stat(file, &st)) break;
	}
	return (p->document = fopen(file, "wb")) != NULL;
}

int StartPagePrinter(Printer *p) { return p && p->document; }
int EndPagePrinter(Printer *p) { return p && p->document; }

int WritePrinter(Printer *p, const void *bytes, int count, int *written)
{
	*written = p && p->document ? (int)fwrite(bytes, 1, count, p->document) : 0;
	return p && p->document && *written == count;
}

int EndDocPrinter(Printer *p)
{
	int ok = p && p->document && fclose(p->document) == 0;
	if (p) p->document = NULL;
	return ok;
}

int ClosePrinter(Printer *p)
{
	if (!p) return 0;
	if (p->document) fclose(p->document);
	free(p);
	return 1;
}
