#!/usr/bin/env python3
"""Stand-in for Google's browser sign-in: writes the stored token for an account where
GoogleServer.Login's FileDataStore("Handy Address Book\\GSync") looks for it, as the browser
sign-in would have left it. The People API stand-in takes any Bearer token.

  signin.py ACCOUNT
"""
import datetime, json, os, sys

account = sys.argv[1]
base = os.environ.get("XDG_DATA_HOME") or os.path.join(os.path.expanduser("~"), ".local", "share")
folder = os.path.join(base, "google-filedatastore", "Handy Address Book", "GSync")
os.makedirs(folder, exist_ok=True)
now = datetime.datetime.now(datetime.timezone.utc)
token = {"access_token": "stand-in-token-" + account, "token_type": "Bearer", "expires_in": 315360000,
         "Issued": now.strftime("%Y-%m-%dT%H:%M:%S"), "IssuedUtc": now.strftime("%Y-%m-%dT%H:%M:%SZ")}
with open(os.path.join(folder, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-" + account), "w") as f:
    json.dump(token, f)
