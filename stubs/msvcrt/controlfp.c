/* Stand-in for _controlfp of msvcrt.dll, which Mono maps to libc, where it does not exist.
   It keeps a floating-point control word of its own, starting at the Windows default, and
   changes only the bits under the mask. */
static unsigned int control_word = 0x0009001f;

unsigned int _controlfp(unsigned int new_value, unsigned int mask)
{
    control_word = (control_word & ~mask) | (new_value & mask);
    return control_word;
}
