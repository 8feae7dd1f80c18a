// Stand-in for the PrizmDoc watchdog (PCCIS/Watchdog/watchdog.js) that 008 PrizmWindowsService runs as
// "node watchdog.js start|stop": start marks the watchdog running, stop unmarks it (a [warn] on stderr when it
// was not running). Exit code $STANDIN_EXIT_WATCHDOG (default 0).
const fs = require('fs');
const cmd = process.argv[2], code = Number(process.env.STANDIN_EXIT_WATCHDOG || 0);
if (cmd === 'start' && !code) fs.writeFileSync('watchdog.running', String(process.pid));
if (cmd === 'stop' && !fs.existsSync('watchdog.running')) console.error('[warn] watchdog was not running');
if (cmd === 'stop') fs.rmSync('watchdog.running', { force: true });
console.log(code ? `[error] watchdog ${cmd} failed with exit code ${code}` : `[info] watchdog ${cmd} in ${process.cwd()}`);
setTimeout(() => process.exit(code), 200); // the caller's WaitForExit(int) does not wait for the output to be read
