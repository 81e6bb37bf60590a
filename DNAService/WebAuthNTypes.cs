namespace DNAService
{
	// Windows webauthn.h structures named by the U2fApi.WebAuthNAuthenticatorMakeCredential import, which nothing calls;
	// they carry no fields because nothing fills or reads them.
	public struct WEBAUTHN_RP_ENTITY_INFORMATION { }
	public struct WEBAUTHN_USER_ENTITY_INFORMATION { }
	public struct WEBAUTHN_COSE_CREDENTIAL_PARAMETERS { }
	public struct WEBAUTHN_CLIENT_DATA { }
	public struct WEBAUTHN_AUTHENTICATOR_MAKE_CREDENTIAL_OPTIONS { }
	public struct WEBAUTHN_CREDENTIAL_ATTESTATION { }
}
