// Stand-in host for the PayPal Fastlane plug-in (see NopHostApp).
await (await NopHost.NopHostApp.BuildAsync(args)).RunAsync();
