-- セーブする時の手直し (いまは何もしない)
return function()
	event:debug("SaveScript")
end
