// Stand-in for the local BridaVex API server and the licence servers; not part of the product.
BridaVex.Api.Stub.StubServer.Build(args).Run();
