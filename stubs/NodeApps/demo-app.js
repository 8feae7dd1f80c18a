// Stand-in for the PrizmDoc demo web app (Samples/express/app.js) that 001 PrizmDemoService runs as
// "node app.js start|stop". Start marks the app running, stop unmarks it; the exit code is
// $STANDIN_EXIT_DEMO (default 0), a failure is told on stderr.
const fs = require('fs');
const cmd = process.argv[2], code = Number(process.env.STANDIN_EXIT_DEMO || 0);
if (cmd === 'start' && !code) fs.writeFileSync('demo.running', String(process.pid));
if (cmd === 'stop') fs.rmSync('demo.running', { force: true });
console.log(`demo ${cmd} in ${process.cwd()}`);
if (code) console.error(`demo ${cmd} failed with exit code ${code}`);
setTimeout(() => process.exit(code), 200); // the caller's WaitForExit(int) does not wait for the output to be read
