// Stand-in for PrizmDoc's configuration CLI (node_modules/prv-configuration-service/cli.js) that the product
// runner is given as --config-cmd: "node cli.js <configFile>" reads the config file and tells what it holds.
const fs = require('fs');
const file = process.argv[2];
if (!fs.existsSync(file)) { console.log(`[error] configuration: ${file} not found`); process.exit(1); }
console.log(`[info] configuration ${file}: ${fs.readFileSync(file, 'utf8').trim().split('\n').join(', ')}`);
