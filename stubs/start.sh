#!/bin/sh
# Starts the program here with its stand-ins: the stand-in ticket printer (stubs/printer), the
# stand-in server (stubs/server) and the console host (stubs/Host), trusting the server's
# certificate and reaching its host name through its proxy for this run only.
# A data folder without preferences.json is first given the stand-in server's direct URL and one
# FGL printer pointed at the stand-in printer; existing settings are kept as they are.
#   BRINEREX_DATA (default run/data)  PDF (default stubs/server/tickets.pdf)
#   PRINTER_ARGS (e.g. "--paper-out 2")  SERVER_ARGS (e.g. "--no-auto")  NO_HOST
set -e
cd "$(dirname "$0")/.."
RUN=$PWD/run
export BRINEREX_DATA=${BRINEREX_DATA:-$RUN/data}
mkdir -p "$RUN" "$BRINEREX_DATA"
[ -d stubs/server/node_modules ] || (cd stubs/server && npm install --silent)
dotnet build stubs/Host -v q -nologo > "$RUN/build.log" || { cat "$RUN/build.log"; exit 1; }

if [ ! -f "$BRINEREX_DATA/preferences.json" ]; then
  node -e '
    const printer = { uid: "standin-fgl", name_id: "standin-fgl", name: "Stand-in FGL", model: "BOCA",
      color: false, print_protocol: "fgl", driver: { ip: "127.0.0.1", port: 9100 },
      dpi_x: 203.2, dpi_y: 203.2, native_width: 406, native_height: 1118, offset_x: 0, offset_y: 0 };
    console.log(JSON.stringify({
      DirectUrl: "https://local.printhub.example/?printRoom=standin-print-room-0000000000001",
      SavedFGLPrinters: JSON.stringify([printer]), SharedPrinters: printer.uid }));' > "$BRINEREX_DATA/preferences.json"
fi

trap 'kill 0' INT TERM EXIT
rm -f "$RUN/server/cert.pem"
node stubs/printer/printer.js --port 9100 --out "$RUN/printed" $PRINTER_ARGS 2>&1 | sed -u 's/^/[printer] /' &
node stubs/server/server.js --dir "$RUN/server" --proxy-port 8089 --pdf "${PDF:-stubs/server/tickets.pdf}" $SERVER_ARGS 2>&1 | sed -u 's/^/[server] /' &
while [ ! -s "$RUN/server/cert.pem" ]; do sleep 0.2; done
sleep 1

# NO_HOST=1 starts the stand-ins only, for a host that runs elsewhere (the tests run one in-process).
[ -n "$NO_HOST" ] && { echo "stand-ins ready"; wait; }
SSL_CERT_FILE=$RUN/server/cert.pem HTTPS_PROXY=http://127.0.0.1:8089 NO_PROXY=127.0.0.1,localhost \
  dotnet stubs/Host/bin/Debug/net10.0/BrineRex.Host.dll
