// The grid's part: loads a saved javascript.js and calls one of its functions on a row, as the
// view's cell does through imageproviderfunctionname, then prints the [icon, tooltip] it returns.
// Usage: node example/grid.js <javascript.js> <function name> <row JSON> [LCID]
const fs = require("fs");
const vm = require("vm");

const [file, functionName, rowJson, lcid] = process.argv.slice(2);
if (!file || !functionName || !rowJson) {
	console.error("usage: node grid.js <javascript.js> <function name> <row JSON> [LCID]");
	process.exit(2);
}
const page = vm.createContext({});
vm.runInContext(fs.readFileSync(file, "utf8"), page);
const fn = vm.runInContext(functionName, page);
console.log(JSON.stringify(fn(rowJson, Number(lcid || 1033))));
