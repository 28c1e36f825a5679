using System;

namespace jalvitix.Services
{
    public partial class AndroidBridgeService
    {
        private void HandleServerTestAction(object? data) => throw new NotImplementedException();
    }
}
