/* Stand-in for KERNEL32.dll off Windows: the two pointer-encoding calls the
   module makes. Windows hides a pointer from overwrites; here it stays as is. */
void *EncodePointer(void *ptr)
{
    return ptr;
}

void *DecodePointer(void *ptr)
{
    return ptr;
}
