/* Stand-in, on Linux, for mpr.dll's WNetAddConnection2W (src/NetPlaces.cs, Connect): no
   Windows network here, so mapping a drive fails as Windows does without one, with
   ERROR_NO_NETWORK (1222). */
#include <stdint.h>

int WNetAddConnection2W(void *resource, const uint16_t *password, const uint16_t *user, int flags)
{
    return 1222;
}
