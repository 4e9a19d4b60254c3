// El token que devuelve ISunatOAuth2Client tiene la forma de SireTokenInfo del dominio
// (access token, vigencia en segundos, momento de obtención): se reusa ese record.
global using SireToken = Garbebex.Domain.Services.SireTokenInfo;
