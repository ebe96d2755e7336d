#define CONST(x) const_##x
#define TEMPLATE(x) templ_##x
#define TEMPLATESTR(x) "_templ_"#x

int main() {
int x,y;
int CONST(1);
int CONST(2);
int TEMPLATE(0);
PARAS_ASSUME("(_x == _const_1)");
PARAS_ASSUME("(_y == _const_2)");
x = x + y;
x = TEMPLATE(0);
PARAS_ASSERT("(_x == _const_1)");
     return 0;
}

int paras_params() {
char* NOTES = "ExpectedSolution : {"TEMPLATESTR(0)":(_x - _y)}" " &&& " "Benchmark : add-inv";
char* mode = "ASSISTEDMANUAL";
char* templates =
"{"TEMPLATESTR(0)":(_x - _y)} # "
"{"TEMPLATESTR(0)":(_x + _y)} # "
"{"TEMPLATESTR(0)":(_y - _x)} # ";
}
