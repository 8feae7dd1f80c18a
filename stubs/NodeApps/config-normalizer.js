// Stand-in for PrizmDoc's config-normalizer (node_modules/config-normalizer/app.js) that 008 PrizmWindowsService
// runs as "node app.js <logDir> <productRoot> <normalizedConfigFile>": it creates the log folder (a [warn] on
// stderr) and writes the normalized config file from its arguments. Exit code $STANDIN_EXIT_NORMALIZER (default 0).
const fs = require('fs');
const [logDir, productRoot, out] = process.argv.slice(2), code = Number(process.env.STANDIN_EXIT_NORMALIZER || 0);
if (!fs.existsSync(logDir)) { console.error(`[warn] log folder ${logDir} missing, created`); fs.mkdirSync(logDir, { recursive: true }); }
if (!code) fs.writeFileSync(out, `productRoot: ${productRoot}\nlogDir: ${logDir}\n`);
console.log(code ? `[error] config-normalizer failed with exit code ${code}` : `[info] config-normalizer wrote ${out}`);
setTimeout(() => process.exit(code), 200); // the caller's WaitForExit(int) does not wait for the output to be read
