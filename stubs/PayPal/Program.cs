// Stand-in of PayPal's REST API on loopback (see PayPalApp).
PayPalStandIn.PayPalApp.Build(args).Run();
