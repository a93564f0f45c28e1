/* Stand-in for the token maker's PKCS#11 driver and its device: every call goes on to SoftHSM2,
   but C_GetSlotList keeps only slots whose token is initialised, as a maker's driver lists only
   the tokens plugged in. Build: gcc -shared -fPIC -I/usr/include/p11-kit-1 -o token.dll token.c -ldl */
#include <dlfcn.h>
#include <stdlib.h>
#include <p11-kit/pkcs11.h>

static CK_FUNCTION_LIST list;
static CK_FUNCTION_LIST_PTR real;

static CK_RV GetSlotList(CK_BBOOL present, CK_SLOT_ID_PTR slots, CK_ULONG_PTR count) {
    CK_ULONG n = 0, kept = 0, i;
    CK_RV rv = real->C_GetSlotList(present, NULL, &n);
    if (rv != CKR_OK) return rv;
    CK_SLOT_ID *all = calloc(n + 1, sizeof(CK_SLOT_ID));
    if (!all) return CKR_HOST_MEMORY;
    rv = real->C_GetSlotList(present, all, &n);
    for (i = 0; rv == CKR_OK && i < n; i++) {
        CK_TOKEN_INFO info;
        if (real->C_GetTokenInfo(all[i], &info) == CKR_OK && (info.flags & CKF_TOKEN_INITIALIZED)) all[kept++] = all[i];
    }
    if (rv == CKR_OK && slots) {
        if (*count < kept) rv = CKR_BUFFER_TOO_SMALL;
        else for (i = 0; i < kept; i++) slots[i] = all[i];
    }
    if (rv == CKR_OK || rv == CKR_BUFFER_TOO_SMALL) *count = kept;
    free(all);
    return rv;
}

CK_RV C_GetFunctionList(CK_FUNCTION_LIST_PTR_PTR out) {
    if (!real) {
        void *softhsm = dlopen("/usr/lib/softhsm/libsofthsm2.so", RTLD_NOW | RTLD_LOCAL);
        CK_C_GetFunctionList get = softhsm ? (CK_C_GetFunctionList)dlsym(softhsm, "C_GetFunctionList") : NULL;
        if (!get || get(&real) != CKR_OK) { real = NULL; return CKR_GENERAL_ERROR; }
        list = *real;
        list.C_GetSlotList = GetSlotList;
    }
    *out = &list;
    return CKR_OK;
}
