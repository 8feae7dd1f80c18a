// Stand-in for PrizmDoc's product runner (node_modules/prv-product-runner/app.js) that 008 PrizmWindowsService
// runs as "node app.js start|stop ... --config-cmd <cli.js> --config-file <yml> ...": start reads the config
// through the configuration CLI and marks the product running, stop unmarks it (a [warn] on stderr when it was
// not running). Exit code $STANDIN_EXIT_RUNNER (default 0) or the CLI's.
const fs = require('fs'), { spawnSync } = require('child_process');
const cmd = process.argv[2], arg = n => process.argv[process.argv.indexOf(n) + 1];
let code = Number(process.env.STANDIN_EXIT_RUNNER || 0);
if (cmd === 'start' && !code) code = spawnSync(process.execPath, [arg('--config-cmd'), arg('--config-file')], { stdio: 'inherit' }).status;
if (cmd === 'start' && !code) fs.writeFileSync('product.running', String(process.pid));
if (cmd === 'stop' && !fs.existsSync('product.running')) console.error('[warn] product-runner was not running');
if (cmd === 'stop') fs.rmSync('product.running', { force: true });
console.log(code ? `[error] product-runner ${cmd} failed with exit code ${code}` : `[info] product-runner ${cmd} in ${process.cwd()}`);
setTimeout(() => process.exit(code), 200); // the caller's WaitForExit(int) does not wait for the output to be read
