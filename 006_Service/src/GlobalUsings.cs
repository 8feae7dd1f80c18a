// Namespaces the 006 files use without importing them (EndUserException, the handlers ApiV1 routes to, the repositories).
global using Service;
global using ServiceHost.HttpHandlers;
global using ServiceHost.HttpHandlers.MiveNia;
global using MiveNia.InternalApi.DocumentServices;
global using Service.Code.HttpHandlers;
