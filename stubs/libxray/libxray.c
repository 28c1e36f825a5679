/* placeholder */
#include <stdlib.h>
char *CGoXrayVersion(void) { return NULL; }
