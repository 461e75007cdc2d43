// Stand-in for the licensing server's gRPC service (LoaderGrpcContract): it refuses every sign-in
// and grants nothing. (The loader's client insists on TLS with a trusted certificate, so it cannot
// reach this plain stand-in; its sign-in fails before that.)
using System.Threading.Tasks;
using Grpc.Core;
using LorraLia.Loader.Api;

namespace EyeHub;

public sealed class LicensingRefusal : LoaderGrpcContract.LoaderGrpcContractBase
{
    public override Task<ActivationReply> ActivateLicense(ActivationRequest request, ServerCallContext context)
    {
        throw new RpcException(new Status(StatusCode.PermissionDenied, "The licensing stand-in grants no licence"));
    }

    public override Task<ProfileReply> GetProfile(ProfileRequest request, ServerCallContext context)
    {
        throw new RpcException(new Status(StatusCode.Unauthenticated, "The licensing stand-in grants no licence"));
    }
}
